/*
 * Tray test: starts a server with automatic start enabled and builds the tray, which writes a Run
 * registry value. It then clicks the tray menu items, read from the private ikon field by
 * reflection. Turning off the start option must save false and remove the value. Exit must stop
 * the server, so connecting to its port fails.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LorvaRia.Kopru.Testler
{
    // Xvfb altında; Run anahtarını stubs/kur.sh Mono'nun kayıt defterinde açar
    public class TepsiTestleri
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void Baslangic_secenegi_ve_cikis()
        {
            Ayarlar ayar = Ayarlar.Yukle();
            ayar.Port = 17383;
            ayar.OtomatikBaslat = true;
            Sunucu sunucu = new Sunucu(ayar);
            sunucu.Baslat();
            Tepsi tepsi = new Tepsi(ayar, sunucu);
            // The value holds the quoted executable path.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.CurrentUser.OpenSubKey(Run).GetValue("RalbeRia"));

            ToolStripItem[] menu = ((NotifyIcon)typeof(Tepsi).GetField("ikon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tepsi)).ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
            menu.First(m => m.Text == "Windows açılınca başlat").PerformClick();
            Assert.Contains("\"OtomatikBaslat\":false", File.ReadAllText(Ayarlar.Dosya));
            // The value is removed, not just emptied.
            Assert.Null(Registry.CurrentUser.OpenSubKey(Run).GetValue("RalbeRia"));

            menu.First(m => m.Text == "Çıkış").PerformClick();
            // After exit, nothing listens on the port.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", ayar.Port));
        }
    }
}
