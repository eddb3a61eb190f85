/*
 * F12 no quadro de teclas: salva a tela inteira em PNG em Imagens\Selvavia.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Selvavia
{
    static class CapturaF12
    {
        public static void Iniciar()
        {
            TeclaQuadro.Registrar(Keys.F12, Capturar);
        }

        static void Capturar()
        {
            try
            {
                string pasta = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.MyPictures), "Selvavia");
                Directory.CreateDirectory(pasta);
                Rectangle tela = SystemInformation.VirtualScreen;
                using (Bitmap b = new Bitmap(tela.Width, tela.Height))
                {
                    using (Graphics g = Graphics.FromImage(b))
                        g.CopyFromScreen(tela.Location, Point.Empty, tela.Size);
                    b.Save(Path.Combine(pasta, "Selvavia_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png"), ImageFormat.Png);
                }
            }
            catch {}
        }
    }
}
