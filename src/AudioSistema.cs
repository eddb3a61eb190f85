using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Selvavia
{
    /// Captura de som pra pagina: o microfone e o som de um processo (loopback
    /// por processo do Windows), em PCM 16 bits, 48 kHz, estereo, sem cabecalho,
    /// escrito em 'saida' ate a pagina parar de ler. Retorna "" ou o erro.
    static class AudioSistema
    {
        //o Windows quer um completion handler "agil" (marcador, sem metodos)
        [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IAgileObject { }

        //avisado (num thread do Windows) quando a ativacao termina
        internal class AoAtivar : IActivateAudioInterfaceCompletionHandler, IAgileObject
        {
            public readonly ManualResetEvent Pronto = new ManualResetEvent(false);
            public int Resultado;
            public object Cliente;

            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
            {
                try { op.GetActivateResult(out Resultado, out Cliente); }
                finally { Pronto.Set(); }
            }
        }

        [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
        static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string caminho,
            [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
            [In] ref PropVariant parametros,
            IActivateAudioInterfaceCompletionHandler aoTerminar,
            out IActivateAudioInterfaceAsyncOperation operacao);

        static WaveFormat Formato() { return new WaveFormat(48000, 16, 2); }

        /// Microfone padrao. segundos = limite (0 = sem limite).
        public static string CapturarMicrofone(Stream saida, int segundos)
        {
            try
            {
                //sem Dispose: o thread da captura ainda pode dar Set no fim
                ManualResetEvent parou = new ManualResetEvent(false);
                string erro = "";
                using (WasapiCapture cap = new WasapiCapture())
                {
                    cap.WaveFormat = Formato();
                    cap.DataAvailable += (s, e) =>
                    {
                        try { saida.Write(e.Buffer, 0, e.BytesRecorded); }
                        catch { cap.StopRecording(); } //a pagina parou de ler
                    };
                    cap.RecordingStopped += (s, e) =>
                    {
                        if (e.Exception != null) erro = e.Exception.Message;
                        parou.Set();
                    };
                    cap.StartRecording();
                    parou.WaitOne(segundos > 0 ? segundos * 1000 : Timeout.Infinite);
                } //Dispose para a captura e solta o dispositivo
                return erro;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// Som do processo pid: modo 0 = so a arvore dele (o jogo), 1 = tudo
        /// menos a arvore dele. segundos = limite (0 = sem limite).
        public static string Capturar(int pid, int modo, Stream saida, int segundos)
        {
            IntPtr par = Marshal.AllocHGlobal(12);
            try
            {
                //AUDIOCLIENT_ACTIVATION_PARAMS {1 = PROCESS_LOOPBACK, pid, modo}
                Marshal.WriteInt32(par, 0, 1);
                Marshal.WriteInt32(par, 4, pid);
                Marshal.WriteInt32(par, 8, modo);
                PropVariant pv = new PropVariant();
                pv.vt = 65; //VT_BLOB
                pv.blobVal = new Blob { Length = 12, Data = par };
                AoAtivar ao = new AoAtivar();
                IActivateAudioInterfaceAsyncOperation op;
                ActivateAudioInterfaceAsync("VAD\\Process_Loopback",
                    typeof(IAudioClient).GUID, ref pv, ao, out op);
                ao.Pronto.WaitOne();
                Marshal.ThrowExceptionForHR(ao.Resultado);

                using (AutoResetEvent tem = new AutoResetEvent(false))
                using (AudioClient cli = new AudioClient((IAudioClient)ao.Cliente))
                {
                    //buffer de 20 ms (em unidades de 100 ns), avisa por evento
                    cli.Initialize(AudioClientShareMode.Shared,
                        AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback
                        | AudioClientStreamFlags.AutoConvertPcm,
                        200000, 0, Formato(), Guid.Empty);
                    cli.SetEventHandle(tem.SafeWaitHandle.DangerousGetHandle());
                    AudioCaptureClient cap = cli.AudioCaptureClient;
                    DateTime fim = DateTime.UtcNow.AddSeconds(segundos);
                    byte[] buf = new byte[0];
                    cli.Start();
                    try
                    {
                        while (segundos <= 0 || DateTime.UtcNow < fim)
                        {
                            tem.WaitOne(100);
                            while (cap.GetNextPacketSize() > 0)
                            {
                                int quadros;
                                AudioClientBufferFlags f;
                                IntPtr p = cap.GetBuffer(out quadros, out f);
                                int n = quadros * 4; //4 bytes por quadro
                                if (buf.Length < n) buf = new byte[n];
                                if ((f & AudioClientBufferFlags.Silent) != 0) Array.Clear(buf, 0, n);
                                else Marshal.Copy(p, buf, 0, n);
                                cap.ReleaseBuffer(quadros);
                                try { saida.Write(buf, 0, n); }
                                catch { return ""; } //a pagina parou de ler
                            }
                        }
                    }
                    finally { cli.Stop(); }
                }
                return "";
            }
            catch (Exception ex) { return ex.Message; }
            finally { Marshal.FreeHGlobal(par); }
        }
    }
}
