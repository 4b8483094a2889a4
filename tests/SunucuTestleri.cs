/*
 * HTTP behaviour of the shared bridge server: key-based pairing on /durum, 401 for a wrong key,
 * CORS preflight, keyless access for the trusted origin, 422 for unknown paths and brands, the
 * fiscal simulator's receipt counter and log, settings defaults with a persisted key, and startup
 * of a separate background process. All requests except the last go to the server started in
 * Ortak.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LorvaRia.Kopru.Testler
{
    public class SunucuTestleri
    {
        [Fact]
        public void Durum_anahtarsiz_acik_anahtarla_eslesir()
        {
            // An empty header block sends no key: /durum still answers but reports not paired.
            Yanit y = Ortak.Iste("GET", "/durum", basliklar: "");
            Assert.Equal(200, y.Kod);
            Assert.Equal(true, y.Json["ok"]);
            Assert.Equal("1.0.0", y.Json["surum"]);
            Assert.Equal(false, y.Json["eslesti"]);
            Assert.Equal(true, Ortak.Iste("GET", "/durum").Json["eslesti"]);
        }

        [Fact]
        public void Yanlis_anahtar_401_alir()
        {
            Yanit y = Ortak.Iste("POST", "/okc/test", "{\"marka\":\"simulator\"}", "X-Kopru-Anahtar: AAAA-BBBB\r\n");
            Assert.Equal(401, y.Kod);
            // StartsWith because the message may carry more text after this sentence.
            Assert.StartsWith("Eşleştirme anahtarı hatalı.", (string)y.Json["mesaj"]);
        }

        [Fact]
        public void Options_204_ve_cors_basliklari()
        {
            // No key is sent; the preflight still succeeds and the allowed origin is echoed from
            // the request.
            Yanit y = Ortak.Iste("OPTIONS", "/yazdir", basliklar: "Origin: https://kasa.ornek\r\n");
            Assert.Equal(204, y.Kod);
            Assert.Contains("Access-Control-Allow-Origin: https://kasa.ornek", y.Basliklar);
            Assert.Contains("Access-Control-Allow-Headers: Content-Type, X-Kopru-Anahtar", y.Basliklar);
        }

        [Fact]
        public void Guvenilen_kaynak_anahtarsiz_gecer()
        {
            // The trailing slash differs from the configured origin, yet the request passes
            // without a key.
            Yanit y = Ortak.Iste("POST", "/okc/test", "{\"marka\":\"simulator\"}", "Origin: " + Ortak.Kaynak + "/\r\n");
            Assert.Equal(200, y.Kod);
            Assert.Equal(true, y.Json["ok"]);
        }

        [Fact]
        public void Bilinmeyen_yol_422()
        {
            Yanit y = Ortak.Iste("GET", "/yok");
            Assert.Equal(422, y.Kod);
            Assert.Equal("Bilinmeyen işlem: /yok", y.Json["mesaj"]);
        }

        [Fact]
        public void Okc_test_simulator_kit_bekleyen_ve_tanimsiz_marka()
        {
            Yanit sim = Ortak.Iste("POST", "/okc/test", "{\"marka\":\"simulator\",\"baglanti\":{}}");
            Assert.Equal(true, sim.Json["ok"]);
            Yanit kit = Ortak.Iste("POST", "/okc/test", "{\"marka\":\"hugin\"}");
            // A brand whose kit is pending answers 200 with ok false, unlike an unknown brand,
            // which gets 422.
            Assert.Equal(200, kit.Kod);
            Assert.Equal(false, kit.Json["ok"]);
            Assert.Equal("Hugin bağlantısı henüz etkin değil: Hugin GMP3 entegrasyon kiti bekleniyor.", kit.Json["mesaj"]);
            Yanit yok = Ortak.Iste("POST", "/okc/test", "{\"marka\":\"acme\"}");
            Assert.Equal(422, yok.Kod);
            Assert.Equal("Tanımsız yazarkasa markası: acme", yok.Json["mesaj"]);
        }

        [Fact]
        public void Okc_satis_fis_no_artar_ve_gunluge_yazilir()
        {
            string satis = "{\"marka\":\"simulator\",\"satis\":{\"tutar\":12.5,\"urun\":\"Simit\"}}";
            Yanit a = Ortak.Iste("POST", "/okc/satis", satis);
            Yanit b = Ortak.Iste("POST", "/okc/satis", satis);
            Assert.Equal(true, a.Json["ok"]);
            // Consecutive sales get consecutive receipt numbers, e.g. 7 then 8.
            Assert.Equal((int)a.Json["fis_no"] + 1, b.Json["fis_no"]);
            // Equals the current day of the year.
            Assert.Equal(DateTime.Now.DayOfYear, b.Json["z_no"]);
            Assert.Contains("[ÖKC simülatör] {\"tutar\":12.5,\"urun\":\"Simit\"}", File.ReadAllText(Ayarlar.Gunluk));
        }

        [Fact]
        public void Ayarlar_port_sifirsa_varsayilan_anahtar_bir_kez_uretilir()
        {
            // Overwrites the shared settings file. A zero port must load as the default.
            File.WriteAllText(Ayarlar.Dosya, "{\"Port\":0}");
            Ayarlar a = Ayarlar.Yukle();
            Assert.Equal(Surum.VarsayilanPort, a.Port);
            Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}$", a.Anahtar);
            // A second load returns the same key, so the generated key is saved and reused, not
            // regenerated.
            Assert.Equal(a.Anahtar, Ayarlar.Yukle().Anahtar);
        }

        [Fact]
        public void Arka_planda_baslayan_kopru_guvenilen_kaynaga_acilir()
        {
            string klasor = Ortak.GeciciKlasor();
            Directory.CreateDirectory(Path.Combine(klasor, "LorvaRia"));
            // A separate config folder and port, so the child process does not share the settings
            // or socket of the in-process server.
            File.WriteAllText(Path.Combine(klasor, "LorvaRia", "kopru.json"), "{\"Port\":17382}");
            ProcessStartInfo bilgi = new ProcessStartInfo("mono", "\"" + typeof(Sunucu).Assembly.Location + "\" --arka-plan --kaynak=" + Ortak.Kaynak + "/") { UseShellExecute = false };
            bilgi.EnvironmentVariables["XDG_CONFIG_HOME"] = klasor;
            using (Process p = Process.Start(bilgi))
            {
                try
                {
                    Yanit y = null;
                    // Connection errors are swallowed while the child is still starting; the loop
                    // ends as soon as one reply parses.
                    Ortak.Bekle(() => { try { y = Ortak.Iste("GET", "/durum", basliklar: "Origin: " + Ortak.Kaynak + "\r\n", port: 17382); } catch { } return y != null; });
                    Assert.Equal(true, y.Json["ok"]);
                    // Paired through the --kaynak origin alone, since no key header is sent.
                    Assert.Equal(true, y.Json["eslesti"]);
                }
                finally { p.Kill(); }
            }
        }
    }
}
