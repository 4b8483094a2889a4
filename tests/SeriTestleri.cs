/*
 * Serial-port tests: each test starts its own scale stub that answers with a fixed line, then
 * posts to /terazi or /seri-yaz with the stub's path as the port. They check the kg value and
 * stability flag the bridge parses, the 422 errors for a missing port or an unreadable reply, and
 * that raw bytes reach the device unchanged.
 */
using System;
using Xunit;

namespace LorvaRia.Kopru.Testler
{
    // her test kendi terazisiyle (stubs/terazi.py); köprü stubs/seri.so önceden yüklenmiş çalışır
    public class SeriTestleri
    {
        /// <summary>
        /// Default timeout 1500; callers lower it when a failure is expected, so the test does not
        /// wait the full time.
        /// </summary>
        private static Yanit Tart(Terazi t, string istek = "W", int zamanAsimi = 1500)
        {
            return Ortak.Iste("POST", "/terazi", "{\"port\":\"" + t.Yol + "\",\"istek\":\"" + istek + "\",\"zaman_asimi\":" + zamanAsimi + "}");
        }

        [Fact]
        public void Terazi_istegi_gonderir_ve_kg_okur()
        {
            // The escaped \r\n is passed to the stub as text on its command line.
            using (Terazi t = new Terazi("ST,GS,+  1.250kg\\r\\n"))
            {
                Yanit y = Tart(t);
                Assert.Equal(200, y.Kod);
                Assert.Equal(1.25m, y.Json["kg"]);
                Assert.Equal(true, y.Json["sabit"]);
                // The stub recorded exactly the request string, with nothing added.
                Assert.Equal("W", t.Gelen);
            }
            // sürekli basan tartı: satırın ardından yarım gelen sonraki okuma sayılmaz
            using (Terazi akan = new Terazi("ST,GS,+  1.250kg\\r\\nUS,GS,+  1.2"))
            {
                // The result comes from the first complete line, 1.250 kg, not from the partial
                // 1.2 after it.
                Yanit y = Tart(akan);
                Assert.Equal(1.25m, y.Json["kg"]);
                Assert.Equal(true, y.Json["sabit"]);
            }
        }

        [Fact]
        public void Terazi_gram_kg_olur_oynak_okuma_sabit_degil()
        {
            // A gram reading is divided into kg: 1500.0 g gives 1.5.
            using (Terazi gram = new Terazi("  1500.0 g\\r\\n"))
                Assert.Equal(1.5m, Tart(gram).Json["kg"]);
            using (Terazi oynak = new Terazi("US,GS,  0.480kg\\r\\n"))
            {
                Yanit y = Tart(oynak);
                Assert.Equal(0.48m, y.Json["kg"]);
                // A line starting with US gives sabit false, while ST above gave true.
                Assert.Equal(false, y.Json["sabit"]);
            }
        }

        [Fact]
        public void Terazi_port_yoksa_ya_da_okunamazsa_422()
        {
            Yanit portsuz = Ortak.Iste("POST", "/terazi", "{\"istek\":\"W\"}");
            Assert.Equal(422, portsuz.Kod);
            Assert.Equal("Seri port seçilmedi.", portsuz.Json["mesaj"]);
            using (Terazi t = new Terazi("ERR\\r\\n"))
            {
                // Short timeout because no weight line will ever arrive.
                Yanit y = Tart(t, zamanAsimi: 400);
                Assert.Equal(422, y.Kod);
                Assert.StartsWith("Teraziden okuma alınamadı.", (string)y.Json["mesaj"]);
            }
        }

        [Fact]
        public void Seri_yaz_baytlari_aygita_aynen_gonderir()
        {
            using (Terazi t = new Terazi("OK"))
            {
                Yanit y = Ortak.Iste("POST", "/seri-yaz", "{\"port\":\"" + t.Yol + "\",\"veri\":\"" + Convert.ToBase64String(new byte[] { 0x0c, 0x41, 0x42, 0x1b, 0x70 }) + "\"}");
                Assert.Equal(true, y.Json["ok"]);
                // Writing is not awaited, so poll until all five bytes have reached the stub.
                Ortak.Bekle(() => t.Gelen.Length >= 5);
                Assert.Equal("\x0c" + "AB\x1bp", t.Gelen);
            }
        }
    }
}
