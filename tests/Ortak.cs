/*
 * Test helpers shared by every test class: a static constructor points the config folder at a
 * fresh temp directory, loads settings, and starts one bridge server on a fixed test port before
 * the first helper is used. Iste writes a raw HTTP/1.1 request over a TCP socket and parses the
 * reply into a Yanit. Bekle polls a condition. Terazi runs a Python scale stub per test and
 * exposes what it received. Because the server, settings and files are shared, test
 * parallelization is disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvaRia.Kopru.Testler
{
    /// <summary>
    /// One parsed HTTP reply.
    /// </summary>
    public class Yanit
    {
        public int Kod;
        /// <summary>
        /// Status line and headers, without the blank line that ends them.
        /// </summary>
        public string Basliklar;
        /// <summary>
        /// Null when the body is empty, as with a 204 reply.
        /// </summary>
        public Dictionary<string, object> Json;
    }

    // Köprü, Program'ın kurduğu gibi: ayarlar testin kendi klasöründen, sunucu bir test portunda.
    public static class Ortak
    {
        public const string Kaynak = "http://pos.test";
        public static readonly Ayarlar Ayar;
        public static readonly Sunucu Sunucu;

        static Ortak()
        {
            // Set before Ayarlar.Yukle so the settings file is created and read under the temp
            // folder, not the user's real config.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", GeciciKlasor());
            Ayar = Ayarlar.Yukle();
            // Distinct from the ports used by the tray test (17383) and the background-process
            // test (17382), so the servers never collide.
            Ayar.Port = 17381;
            Sunucu = new Sunucu(Ayar) { GuvenilenKaynak = Kaynak };
            Sunucu.Baslat();
        }

        public static string GeciciKlasor()
        {
            string k = Path.Combine(Path.GetTempPath(), "kopru-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(k);
            return k;
        }

        // projenin kökü (Kopru.csproj'un olduğu klasör)
        public static string Kok()
        {
            string k = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(k, "Kopru.csproj"))) k = Path.GetDirectoryName(k.TrimEnd('/'));
            return k;
        }

        /// <summary>
        /// An empty basliklar sends no key header; null sends the current key. Reading to end
        /// relies on the server closing the connection. JavaScriptSerializer yields int for whole
        /// numbers and decimal otherwise, which is why tests compare with 1.25m.
        /// </summary>
        public static Yanit Iste(string yontem, string yol, string govde = null, string basliklar = null, int port = 0)
        {
            byte[] gov = Encoding.UTF8.GetBytes(govde ?? "");
            if (basliklar == null) basliklar = "X-Kopru-Anahtar: " + Ayar.Anahtar + "\r\n";
            using (TcpClient c = new TcpClient("127.0.0.1", port > 0 ? port : Ayar.Port))
            {
                NetworkStream ns = c.GetStream();
                byte[] bas = Encoding.ASCII.GetBytes(yontem + " " + yol + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + basliklar +
                    "Content-Length: " + gov.Length + "\r\n\r\n");
                ns.Write(bas, 0, bas.Length);
                ns.Write(gov, 0, gov.Length);
                string metin = new StreamReader(ns, Encoding.UTF8).ReadToEnd();
                int ayr = metin.IndexOf("\r\n\r\n");
                string json = metin.Substring(ayr + 4);
                return new Yanit
                {
                    Kod = int.Parse(metin.Split(' ')[1]),
                    Basliklar = metin.Substring(0, ayr),
                    Json = json.Length == 0 ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)
                };
            }
        }

        /// <summary>
        /// Gives up after 100 checks, about ten seconds, without throwing, so the caller's next
        /// assertion reports the failure.
        /// </summary>
        public static void Bekle(Func<bool> kosul)
        {
            for (int i = 0; i < 100 && !kosul(); i++) Thread.Sleep(100);
        }
    }

    // stubs/terazi.py: her test kendi terazisini başlatır
    public sealed class Terazi : IDisposable
    {
        public readonly string Yol = Path.Combine(Ortak.GeciciKlasor(), "terazi");
        private readonly Process p;

        public Terazi(string satir)
        {
            p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Ortak.Kok(), "stubs", "terazi.py") + "\" \"" + Yol + "\" \"" + satir + "\"") { UseShellExecute = false });
            // The stub creates its file at Yol once it is ready, so requests are not sent before
            // then.
            Ortak.Bekle(() => File.Exists(Yol));
        }

        /// <summary>
        /// Bytes the stub received from the bridge, or empty if nothing has arrived yet.
        /// </summary>
        public string Gelen { get { return File.Exists(Yol + ".gelen") ? File.ReadAllText(Yol + ".gelen") : ""; } }

        public void Dispose() { p.Kill(); }
    }
}
