/*
 * Quadro das teclas globais do launcher: um gancho de teclado de baixo nivel (WH_KEYBOARD_LL),
 * pra que as teclas funcionem mesmo com o jogo em foco. RegisterHotKey nao serve: o Windows
 * reserva o F12.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Selvavia
{
    static class TeclaQuadro
    {
        delegate IntPtr Gancho(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookEx(int idHook, Gancho fn, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string nome);

        const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
        static readonly Dictionary<Keys, Action> quadro = new Dictionary<Keys, Action>();
        static Gancho gancho; //guardado aqui: sem isso o GC leva o delegate
        static IntPtr id = IntPtr.Zero;

        //instala o gancho na thread da janela (sem user32, no Mono, nao faz nada)
        public static void Iniciar()
        {
            try
            {
                gancho = Tecla;
                using (Process p = Process.GetCurrentProcess())
                    id = SetWindowsHookEx(WH_KEYBOARD_LL, gancho, GetModuleHandle(p.MainModule.ModuleName), 0);
            }
            catch {}
        }

        public static void Registrar(Keys tecla, Action acao)
        {
            lock (quadro) quadro[tecla] = acao;
        }

        static IntPtr Tecla(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
            {
                Action acao;
                lock (quadro) quadro.TryGetValue((Keys)Marshal.ReadInt32(lParam), out acao);
                //o gancho tem que voltar na hora: a acao roda em outra thread
                if (acao != null) ThreadPool.QueueUserWorkItem(delegate { try { acao(); } catch {} });
            }
            //a tecla sempre segue adiante
            return CallNextHookEx(id, nCode, wParam, lParam);
        }
    }
}
