/*
 * Printer tests: /yazicilar must report the CUPS queue, the default queue and the fiscal brands;
 * /yazdir must deliver decoded bytes unchanged to the device file; an unknown printer gets 422.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace LorvaRia.Kopru.Testler
{
    // stubs/kur.sh: CUPS'ta varsayılan ham kuyruk "Fis", aygıtı stubs/yazici.bin'e yazan fiş yazıcısı
    public class YaziciTestleri
    {
        [Fact]
        public void Yazicilar_kuyrugu_varsayilani_ve_markalari_verir()
        {
            Yanit y = Ortak.Iste("GET", "/yazicilar");
            Assert.Contains("Fis", ((IEnumerable)y.Json["yazicilar"]).Cast<object>());
            Assert.Equal("Fis", y.Json["varsayilan"]);
            Assert.Contains("simulator", ((IEnumerable)y.Json["okc_markalari"]).Cast<object>());
        }

        [Fact]
        public void Yazdir_baytlari_varsayilan_yaziciya_aynen_ulastirir()
        {
            string dosya = Path.Combine(Ortak.Kok(), "stubs", "yazici.bin");
            // The device file only grows, so its length is measured rather than assuming it starts
            // empty.
            Func<long> uzunluk = () => File.Exists(dosya) ? new FileInfo(dosya).Length : 0;
            long once = uzunluk();
            byte[] veri = { 0x1b, 0x40, 0x4d, 0x65, 0x72, 0x68, 0x61, 0x62, 0x61, 0x0a, 0x1d, 0x56, 0x00 };
            Yanit y = Ortak.Iste("POST", "/yazdir", "{\"veri\":\"" + Convert.ToBase64String(veri) + "\"}");
            Assert.Equal(true, y.Json["ok"]);
            // Printing goes through the queue asynchronously, so poll until the file has grown by
            // the payload size.
            Ortak.Bekle(() => uzunluk() >= once + veri.Length);
            // Only the newly appended tail is compared with the payload.
            Assert.Equal(veri, File.ReadAllBytes(dosya).Skip((int)once).ToArray());
        }

        [Fact]
        public void Olmayan_yaziciya_yazdir_422()
        {
            // Payload is valid base64, so the 422 comes from the printer name alone.
            Yanit y = Ortak.Iste("POST", "/yazdir", "{\"yazici\":\"Yok\",\"veri\":\"QUJD\"}");
            Assert.Equal(422, y.Kod);
            Assert.Equal("Yazıcı açılamadı: Yok", y.Json["mesaj"]);
        }
    }
}
