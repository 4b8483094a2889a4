/*
 * Runs a local bridge on the loopback interface that lets a browser page drive point-of-sale
 * hardware over HTTP with JSON bodies. Settings (port, pairing key, autostart flag) are loaded
 * from a JSON file in the user's application-data folder and handed to both the server and the
 * tray context. Each connection is parsed by a small HTTP reader and checked for the pairing key
 * or a trusted origin. It is then routed to raw printing through the Windows spooler, serial-port
 * scale reads and writes, or a fiscal-register driver chosen by brand name. Results and errors go
 * back as JSON with CORS headers, and errors are also appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorvaRia.Kopru
{
    // ------------------------------------------------------------------ ayarlar
    public class Ayarlar
    {
        /// <summary>
        /// TCP port the loopback listener binds to; Yukle replaces zero or negative values with
        /// Surum.VarsayilanPort.
        /// </summary>
        public int Port;
        /// <summary>
        /// Pairing key clients send in the X-Kopru-Anahtar header; it is compared trimmed and
        /// case-insensitively, and Yukle saves a generated one so it survives restarts.
        /// </summary>
        public string Anahtar;
        /// <summary>
        /// Whether the Run registry entry should exist; the tray menu toggles it and saves the file
        /// at once.
        /// </summary>
        public bool OtomatikBaslat;

        /// <summary>
        /// Folder under the roaming application-data directory holding both the settings file and
        /// the log.
        /// </summary>
        public static string Klasor
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvaRia"); }
        }
        public static string Dosya { get { return Path.Combine(Klasor, "kopru.json"); } }
        public static string Gunluk { get { return Path.Combine(Klasor, "kopru.log"); } }

        /// <summary>
        /// Loads settings and repairs what is missing. An unreadable or malformed file is ignored
        /// and replaced by defaults with autostart on, a non-positive port falls back to the
        /// default, and an empty key gets a fresh one. The result is always written back, so a key
        /// generated here stays the same on the next start.
        /// </summary>
        public static Ayarlar Yukle()
        {
            // The folder must exist before Kaydet writes the file and before Yaz appends to the
            // log.
            Directory.CreateDirectory(Klasor);
            JavaScriptSerializer js = new JavaScriptSerializer();
            Ayarlar a = null;
            // Any read or parse failure leaves a null, which the next lines turn into defaults.
            try
            {
                if (File.Exists(Dosya)) a = js.Deserialize<Ayarlar>(File.ReadAllText(Dosya, Encoding.UTF8));
            }
            catch { }
            if (a == null) a = new Ayarlar { Port = Surum.VarsayilanPort, OtomatikBaslat = true };
            if (a.Port <= 0) a.Port = Surum.VarsayilanPort;
            if (string.IsNullOrEmpty(a.Anahtar)) a.Anahtar = YeniAnahtar();
            a.Kaydet();
            return a;
        }

        /// <summary>
        /// Serializes the public instance fields; the static path properties are not written. The
        /// whole file is overwritten, and write errors propagate to the caller.
        /// </summary>
        public void Kaydet()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            File.WriteAllText(Dosya, js.Serialize(this), Encoding.UTF8);
        }

        // 8 haneli, büyük harf + rakam; rastgele
        public static string YeniAnahtar()
        {
            // The alphabet has 29 characters and each random byte is reduced modulo 29: a byte of
            // 200 gives 200 % 29 = 26, the character '7'.
            const string kume = "ABCDEFGHJKLMNPRSTUVYZ23456789";
            byte[] b = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < b.Length; i++)
            {
                // A dash goes before the fifth character, so the key is nine characters shaped
                // XXXX-XXXX, and clients must send the dash too.
                if (i == 4) sb.Append('-');
                sb.Append(kume[b[i] % kume.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends one timestamped line to the log; failures are swallowed so logging can never
        /// break a request or the tray.
        /// </summary>
        public static void Yaz(string satir)
        {
            try
            {
                File.AppendAllText(Gunluk, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + satir + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    // ------------------------------------------------------------------ yazıcı
    // fiş yazıcısına ham (RAW) veri: Windows biriktiricisi (winspool.drv) üzerinden, baytlar değişmeden
    public static class HamYazici
    {
        /// <summary>
        /// Managed mirror of the spooler's level-1 document info, whose field order must stay name,
        /// output file, data type. CikisDosyasi stays null so the job goes to the printer. The RAW
        /// data type makes the spooler pass the bytes through without driver rendering.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class BelgeBilgisi
        {
            public string Ad;
            public string CikisDosyasi;
            public string VeriTuru;
        }

        /// <summary>
        /// Spooler entry points; a handle from OpenPrinter must be released with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string yazici, out IntPtr h, IntPtr varsayilan);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr h, int seviye, [In] BelgeBilgisi bilgi);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr h, byte[] veri, int uzunluk, out int yazilan);

        /// <summary>
        /// Installed printer names as PrinterSettings.InstalledPrinters reports them.
        /// </summary>
        public static List<string> Liste()
        {
            List<string> l = new List<string>();
            foreach (string ad in PrinterSettings.InstalledPrinters) l.Add(ad);
            return l;
        }

        /// <summary>
        /// A new PrinterSettings starts on the default printer, so its name is the system default.
        /// </summary>
        public static string Varsayilan()
        {
            return new PrinterSettings().PrinterName;
        }

        /// <summary>
        /// Sends veri as one single-page RAW job named belge. Open and document-start failures
        /// throw at once. A failed or short write is only remembered; the page and document are
        /// still ended before the error is thrown, so the spooler job is closed either way, and the
        /// finally block releases the handle on every path.
        /// </summary>
        public static void Gonder(string yazici, byte[] veri, string belge)
        {
            IntPtr h;
            if (!OpenPrinter(yazici, out h, IntPtr.Zero)) throw new Exception("Yazıcı açılamadı: " + yazici);
            try
            {
                // StartDocPrinter returns the job id, or zero on failure; level 1 selects the
                // BelgeBilgisi layout.
                if (StartDocPrinter(h, 1, new BelgeBilgisi { Ad = belge, VeriTuru = "RAW" }) == 0)
                    throw new Exception("Yazıcıda belge başlatılamadı: " + yazici);
                StartPagePrinter(h);
                int yazilan;
                // Success needs both a true return and every byte accepted.
                bool tamam = WritePrinter(h, veri, veri.Length, out yazilan) && yazilan == veri.Length;
                EndPagePrinter(h);
                EndDocPrinter(h);
                if (!tamam) throw new Exception("Yazıcıya veri eksik gönderildi: " + yazici);
            }
            finally { ClosePrinter(h); }
        }
    }

    // ------------------------------------------------------------------ seri port
    public static class Seri
    {
        /// <summary>
        /// Serializes all serial access. Each request opens and closes the port itself on a pool
        /// thread, so without the lock two requests could try to open the same port at once.
        /// </summary>
        private static readonly object Kilit = new object();

        /// <summary>
        /// Builds and opens a port from request fields. port is required and baud defaults to 9600.
        /// Parity stays None unless parite is exactly "even" or "odd", data bits are 8 unless
        /// veri_biti is 7, and stop bits are one. The caller owns the open port and must dispose
        /// it.
        /// </summary>
        public static SerialPort Ac(Dictionary<string, object> b)
        {
            string port = Metin(b, "port");
            if (string.IsNullOrEmpty(port)) throw new Exception("Seri port seçilmedi.");
            SerialPort s = new SerialPort(port, Sayi(b, "baud", 9600), Parity.None, 8, StopBits.One);
            string parite = Metin(b, "parite");
            if (parite == "even") s.Parity = Parity.Even;
            if (parite == "odd") s.Parity = Parity.Odd;
            if (Sayi(b, "veri_biti", 8) == 7) s.DataBits = 7;
            s.ReadTimeout = 200;
            s.WriteTimeout = 1000;
            // ASCII applies to both the request string written in Terazi and the text ReadExisting
            // returns.
            s.Encoding = Encoding.ASCII;
            s.Open();
            return s;
        }

        /// <summary>
        /// Reads one weight from a scale. It optionally sends a request string, then polls incoming
        /// text until a complete line holds a decimal number or the timeout passes. It returns kg
        /// rounded to three decimals, a stability flag and the last 80 raw characters, and throws
        /// with that raw tail if no number is found.
        /// </summary>
        public static Dictionary<string, object> Terazi(Dictionary<string, object> b)
        {
            lock (Kilit)
            {
                using (SerialPort s = Ac(b))
                {
                    // Regex.Unescape turns escape sequences in the stored text into real
                    // characters, so a request typed as \r is sent as a carriage return byte.
                    string istek = Metin(b, "istek");
                    // boşsa isteği hiç gönderme
                    if (!string.IsNullOrEmpty(istek)) s.Write(Regex.Unescape(istek));

                    // okuyabildiğimiz kadarını biriktir; tamamlanmış bir satırda ağırlık görülünce dön,
                    // değilse zaman aşımına kadar beklemeye devam et (akan tartıda son satır yarım gelebilir)
                    int zamanAsimi = Sayi(b, "zaman_asimi", 1500);
                    StringBuilder biriken = new StringBuilder();
                    // The deadline is fixed once; zaman_asimi defaults to 1500 ms when absent or
                    // not an integer.
                    DateTime son = DateTime.Now.AddMilliseconds(zamanAsimi);
                    string agirlik = null;
                    string okunan = "";
                    while (DateTime.Now < son)
                    {
                        try { biriken.Append(s.ReadExisting()); }
                        catch (TimeoutException) { }
                        okunan = biriken.ToString();
                        // Only text up to the last newline is examined, so a half-received
                        // trailing line is not mistaken for a weight; with no newline yet,
                        // LastIndexOf gives -1 and the substring is empty. Example: "ST 1.250
                        // kg\r\nST 1.2" is cut to "ST 1.250 kg\r\n", giving 1.250.
                        okunan = okunan.Substring(0, okunan.LastIndexOf('\n') + 1);
                        agirlik = AgirlikBul(okunan);
                        if (agirlik != null) break;
                        // ReadExisting returns at once even when nothing has arrived, so the loop
                        // pauses between polls.
                        Thread.Sleep(60);
                    }
                    // satır sonu hiç gelmediyse biriken her şey okunur
                    if (agirlik == null) agirlik = AgirlikBul(okunan = biriken.ToString());
                    // In the fallback okunan was also set to the whole buffer, so the gram and
                    // stability checks below see the same text the weight came from.
                    if (agirlik == null)
                        throw new Exception("Teraziden okuma alınamadı. Port, hız ve istek karakterini kontrol edin. Gelen: " + Kirp(biriken.ToString()));

                    // Comma decimals are normalized and parsed with the invariant culture, so
                    // "1,250" and "1.250" both give 1.25 on any machine locale.
                    double kg = double.Parse(agirlik.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                    // birimi gram basan tartılar: "1500 g" → 1,5 kg
                    if (Regex.IsMatch(okunan, @"\d\s*g\b") && !Regex.IsMatch(okunan, "kg", RegexOptions.IgnoreCase)) kg = kg / 1000.0;

                    Dictionary<string, object> r = new Dictionary<string, object>();
                    // Gram case traced: text "1500.0 g" parses as 1500.0, has a digit followed by
                    // g and no kg, so it becomes 1.5 here.
                    r["kg"] = Math.Round(kg, 3);
                    // Reported unstable when the examined text contains US as a whole word,
                    // "unstable" or "MOT" in any case; otherwise stable.
                    r["sabit"] = !Regex.IsMatch(okunan, "\\bUS\\b|unstable|MOT", RegexOptions.IgnoreCase);
                    // The raw tail comes from the whole buffer, not only the examined lines.
                    r["ham"] = Kirp(biriken.ToString());
                    return r;
                }
            }
        }

        // gelen akıştaki SON ondalıklı sayı ağırlık sayılır
        private static string AgirlikBul(string s)
        {
            // Matches an optional minus, one to four digits, a dot or comma, and one to three
            // digits, so whole numbers without a decimal part are never found. From "0.000 ...
            // 2.345" the last match, 2.345, wins.
            MatchCollection m = Regex.Matches(s, @"(-?\d{1,4}[.,]\d{1,3})");
            if (m.Count <= 0) return null;
            return m[m.Count - 1].Groups[1].Value;
        }

        // teşhis için ham yanıtta kontrol karakterlerini (ESC 'q', CR, LF) görünür yap
        private static string Kirp(string s)
        {
            // Every character from 0x00 to 0x1F becomes a middle dot, then only the last 80
            // characters are kept so the error message stays short and shows the newest data.
            s = Regex.Replace(s, @"[\x00-\x1F]", "·");
            return s.Length > 80 ? s.Substring(s.Length - 80) : s;
        }

        /// <summary>
        /// Writes the bytes unchanged and closes the port; it shares Kilit with Terazi, so a write
        /// and a scale read never overlap.
        /// </summary>
        public static void Yaz(Dictionary<string, object> b, byte[] veri)
        {
            lock (Kilit)
            {
                using (SerialPort s = Ac(b))
                {
                    s.Write(veri, 0, veri.Length);
                }
            }
        }

        /// <summary>
        /// Returns null for a missing dictionary, key or null value; otherwise it formats with the
        /// invariant culture, so a JSON number 9600 becomes "9600".
        /// </summary>
        public static string Metin(Dictionary<string, object> b, string k)
        {
            if (b == null || !b.ContainsKey(k) || b[k] == null) return null;
            return Convert.ToString(b[k], System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Falls back to vars when the value is absent or not a plain integer, so "9600.5" and
        /// "fast" both give the default.
        /// </summary>
        public static int Sayi(Dictionary<string, object> b, string k, int vars)
        {
            string s = Metin(b, k);
            int n;
            return int.TryParse(s, out n) ? n : vars;
        }
    }

    // ------------------------------------------------------------------ ÖKC
    public class Simulator : IOkc
    {
        /// <summary>
        /// Shared by all calls and kept only in memory, so receipt numbers restart at 1 with each
        /// run.
        /// </summary>
        private static int sayac = 1;
        public string Ad { get { return "Simülatör"; } }
        /// <summary>
        /// Always reports ready; connection settings are ignored.
        /// </summary>
        public Dictionary<string, object> Test(Dictionary<string, object> b)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["mesaj"] = "Simülatör hazır (gerçek cihaz yok).";
            return r;
        }
        /// <summary>
        /// Logs the sale as JSON and returns a made-up receipt: an increasing number, the day of
        /// the year as Z number, and the current time in sortable form.
        /// </summary>
        public Dictionary<string, object> Satis(Dictionary<string, object> b, Dictionary<string, object> satis)
        {
            Ayarlar.Yaz("[ÖKC simülatör] " + new JavaScriptSerializer().Serialize(satis));
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["fis_no"] = sayac++;
            r["z_no"] = DateTime.Now.DayOfYear;
            r["tarih"] = DateTime.Now.ToString("s");
            r["mesaj"] = "Simülatör: satış alındı.";
            return r;
        }
    }

    // Entegrasyon kiti gelene kadar bu sınıflar hata yanıtı verir; sistem çökmez.
    public class KitBekliyor : IOkc
    {
        private readonly string ad;
        private readonly string aciklama;
        /// <summary>
        /// ad is shown as the brand name and aciklama says what is still needed.
        /// </summary>
        public KitBekliyor(string ad, string aciklama) { this.ad = ad; this.aciklama = aciklama; }
        public string Ad { get { return ad; } }
        /// <summary>
        /// Test and Satis return ok=false with this message instead of throwing, so the server
        /// answers 200 with an error body rather than 422.
        /// </summary>
        private Dictionary<string, object> Hata()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = false;
            r["mesaj"] = ad + " bağlantısı henüz etkin değil: " + aciklama;
            return r;
        }
        public Dictionary<string, object> Test(Dictionary<string, object> b) { return Hata(); }
        public Dictionary<string, object> Satis(Dictionary<string, object> b, Dictionary<string, object> s) { return Hata(); }
    }

    public static class Okc
    {
        /// <summary>
        /// Keys are the brand names clients send as marka and that /yazicilar lists; lookup is
        /// case-sensitive, and each instance is shared by every request.
        /// </summary>
        public static readonly Dictionary<string, IOkc> Markalar = new Dictionary<string, IOkc>
        {
            { "simulator", new Simulator() },
            { "ingenico", new KitBekliyor("Ingenico", "GMP3 entegrasyon kiti (Ingenico entegrasyon açılış formu) bekleniyor.") },
            { "beko", new KitBekliyor("Beko / Token", "Token entegrasyon protokol dokümanı bekleniyor.") },
            { "hugin", new KitBekliyor("Hugin", "Hugin GMP3 entegrasyon kiti bekleniyor.") },
            { "pavo", new KitBekliyor("Pavo", "Pavo iş ortaklığı ve REST API dokümanı bekleniyor.") },
            { "inpos", new KitBekliyor("Inpos", "Inpos entegrasyon kiti bekleniyor.") }
        };

        /// <summary>
        /// A null or unknown brand throws, which Isle turns into a 422 response.
        /// </summary>
        public static IOkc Bul(string marka)
        {
            IOkc okc;
            if (marka != null && Markalar.TryGetValue(marka, out okc)) return okc;
            throw new Exception("Tanımsız yazarkasa markası: " + marka);
        }
    }

    // ------------------------------------------------------------------ köprü
    public class Sunucu
    {
        private readonly Ayarlar ayar;
        private TcpListener dinleyici;
        /// <summary>
        /// Read by the accept loop. Durdur clears it before stopping the listener, so the resulting
        /// exception ends the loop instead of retrying.
        /// </summary>
        public bool Calisiyor;
        /// <summary>
        /// When set, a request whose Origin equals this value passes without the key header.
        /// </summary>
        public string GuvenilenKaynak;

        /// <summary>
        /// Thrown only for a failed key check, so Isle can answer 401 separately from other
        /// failures.
        /// </summary>
        private sealed class YetkiYok : Exception { }

        public Sunucu(Ayarlar a) { ayar = a; }

        public void Baslat()
        {
            // yalnız bu bilgisayar — ağdan görülemez
            dinleyici = new TcpListener(IPAddress.Loopback, ayar.Port);
            dinleyici.Start();
            Calisiyor = true;
            Thread t = new Thread(delegate()
            {
                while (Calisiyor)
                {
                    try
                    {
                        // While running, an accept error is ignored and the loop retries; after
                        // Durdur, the stopped listener's exception exits the loop.
                        TcpClient c = dinleyici.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(delegate(object _) { Isle(c); });
                    }
                    catch { if (!Calisiyor) break; }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Stop errors are ignored, including the null listener when Baslat never ran.
        /// </summary>
        public void Durdur()
        {
            Calisiyor = false;
            try { dinleyici.Stop(); } catch { }
        }

        /// <summary>
        /// One parsed request: the upper-cased method, the path without query string, headers keyed
        /// in lower case, and the body decoded as UTF-8.
        /// </summary>
        private sealed class Istek
        {
            public string Yontem;
            public string Yol;
            public Dictionary<string, string> Basliklar = new Dictionary<string, string>();
            public string Govde;
        }

        /// <summary>
        /// Handles exactly one request per connection and disposes the client afterwards, matching
        /// the Connection: close header sent in every reply. A null from Oku closes the connection
        /// without any reply.
        /// </summary>
        private void Isle(TcpClient c)
        {
            using (TcpClient client = c)
            {
                try
                {
                    // A client that stalls for 10 seconds makes the read throw, which the outer
                    // catch logs.
                    client.ReceiveTimeout = 10000;
                    NetworkStream ns = client.GetStream();
                    Istek istek = Oku(ns);
                    if (istek == null) return;

                    // The Origin is echoed in the CORS header. A preflight OPTIONS gets 204 with
                    // no key check, because browsers do not send custom header values in it.
                    string origin;
                    istek.Basliklar.TryGetValue("origin", out origin);

                    // tarayıcının ön kontrolü
                    if (istek.Yontem == "OPTIONS") { Yanit(ns, 204, null, origin); return; }

                    object sonuc;
                    int kod = 200;
                    try { sonuc = Yonlendir(istek); }
                    catch (YetkiYok) { kod = 401; sonuc = Hata("Eşleştirme anahtarı hatalı. Köprü penceresindeki anahtarı LorvaRia > Kasa ayarları > Cihazlar bölümüne girin."); }
                    catch (Exception e) { kod = 422; sonuc = Hata(e.Message); Ayarlar.Yaz("HATA " + istek.Yol + ": " + e.Message); }
                    // Every handled outcome, success or error, is sent as JSON; only transport
                    // failures skip the reply.
                    Yanit(ns, kod, sonuc, origin);
                }
                catch (Exception e) { Ayarlar.Yaz("Bağlantı hatası: " + e.Message); }
            }
        }

        private static Dictionary<string, object> Hata(string m)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = false;
            r["mesaj"] = m;
            return r;
        }

        /// <summary>
        /// Only /durum is answered before the key check. Every other path needs a valid key or
        /// trusted origin, after which the JSON body is parsed and the path picks the action. The
        /// method is not checked, and unknown paths throw, which becomes 422.
        /// </summary>
        private object Yonlendir(Istek i)
        {
            string yol = i.Yol;

            // canlılık — anahtar olmadan da bakılabilir
            if (yol == "/durum")
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["ok"] = true;
                d["urun"] = "LorvaRia Köprü";
                d["surum"] = Surum.No;
                // Tells the caller whether its key would be accepted without failing the request.
                d["eslesti"] = AnahtarDogru(i);
                return d;
            }

            if (!AnahtarDogru(i)) throw new YetkiYok();
            // The body is parsed after the key check, so malformed JSON from an unpaired client
            // still yields 401.
            Dictionary<string, object> b = Govde(i);

            switch (yol)
            {
                case "/yazicilar":
                {
                    Dictionary<string, object> r = new Dictionary<string, object>();
                    r["yazicilar"] = HamYazici.Liste();
                    r["varsayilan"] = HamYazici.Varsayilan();
                    r["seri_portlar"] = SerialPort.GetPortNames();
                    r["okc_markalari"] = new List<string>(Okc.Markalar.Keys);
                    return r;
                }
                case "/yazdir":
                {
                    string yazici = Seri.Metin(b, "yazici");
                    // A missing or empty yazici means the system default printer.
                    if (string.IsNullOrEmpty(yazici)) yazici = HamYazici.Varsayilan();
                    // Missing veri decodes as an empty array, while invalid base64 throws and is
                    // reported as 422.
                    byte[] veri = Convert.FromBase64String(Seri.Metin(b, "veri") ?? "");
                    HamYazici.Gonder(yazici, veri, Seri.Metin(b, "belge") ?? "LorvaRia");
                    return Tamam("Yazıcıya gönderildi: " + yazici);
                }
                case "/terazi":
                    return Seri.Terazi(b);
                case "/seri-yaz":
                {
                    Seri.Yaz(b, Convert.FromBase64String(Seri.Metin(b, "veri") ?? ""));
                    return Tamam("Gönderildi.");
                }
                case "/okc/test":
                {
                    // marka selects the driver; baglanti and satis are nested JSON objects, or
                    // empty dictionaries when absent or of another type.
                    IOkc o = Okc.Bul(Seri.Metin(b, "marka"));
                    return o.Test(Sozluk(b, "baglanti"));
                }
                case "/okc/satis":
                {
                    IOkc o = Okc.Bul(Seri.Metin(b, "marka"));
                    return o.Satis(Sozluk(b, "baglanti"), Sozluk(b, "satis"));
                }
            }
            throw new Exception("Bilinmeyen işlem: " + yol);
        }

        private static Dictionary<string, object> Tamam(string m)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["mesaj"] = m;
            return r;
        }

        /// <summary>
        /// JavaScriptSerializer turns nested JSON objects into Dictionary&lt;string, object&gt;, so
        /// anything else, such as an array or a string, is replaced by an empty dictionary.
        /// </summary>
        private static Dictionary<string, object> Sozluk(Dictionary<string, object> b, string k)
        {
            object o;
            if (b.TryGetValue(k, out o) && o is Dictionary<string, object>) return (Dictionary<string, object>)o;
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Accepts a matching Origin when GuvenilenKaynak is set, otherwise the pairing key header.
        /// The origin is trimmed and loses trailing slashes before comparison. Both checks ignore
        /// case, so "abcd-efgh" matches a stored "ABCD-EFGH".
        /// </summary>
        private bool AnahtarDogru(Istek i)
        {
            string anahtar;
            if (!string.IsNullOrEmpty(GuvenilenKaynak))
            {
                string kaynak;
                if (i.Basliklar.TryGetValue("origin", out kaynak) &&
                    string.Equals(kaynak.Trim().TrimEnd('/'), GuvenilenKaynak, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return i.Basliklar.TryGetValue("x-kopru-anahtar", out anahtar) &&
                string.Equals(anahtar.Trim(), ayar.Anahtar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty body or a JSON null gives an empty dictionary. The 16 MiB limit matches the
        /// largest body Oku accepts, and invalid JSON throws, reported as 422.
        /// </summary>
        private static Dictionary<string, object> Govde(Istek i)
        {
            if (string.IsNullOrEmpty(i.Govde)) return new Dictionary<string, object>();
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = 16 * 1024 * 1024;
            return js.Deserialize<Dictionary<string, object>>(i.Govde) ?? new Dictionary<string, object>();
        }

        // ---- HTTP (yalnız köprünün ihtiyacı olanı) ----
        private static Istek Oku(NetworkStream ns)
        {
            // Reads the header block one byte at a time until CR LF CR LF, so no body bytes are
            // consumed early. A closed connection or a header over 32 KiB returns null, and the
            // caller drops the connection.
            List<byte> bas = new List<byte>();
            int b;
            // başlık bitene kadar
            while (true)
            {
                b = ns.ReadByte();
                if (b < 0) return null;
                bas.Add((byte)b);
                if (bas.Count > 32 * 1024) return null;
                int n = bas.Count;
                if (n >= 4 && bas[n - 4] == 13 && bas[n - 3] == 10 && bas[n - 2] == 13 && bas[n - 1] == 10) break;
            }
            string[] satirlar = Encoding.ASCII.GetString(bas.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // The request line needs at least a method and a target; the query string is cut off,
            // so "/durum?x=1" routes as "/durum".
            string[] ilk = satirlar[0].Split(' ');
            if (ilk.Length < 2) return null;
            Istek i = new Istek();
            i.Yontem = ilk[0].ToUpperInvariant();
            i.Yol = ilk[1].Split('?')[0];
            for (int k = 1; k < satirlar.Length; k++)
            {
                int ayr = satirlar[k].IndexOf(':');
                // Header names are lower-cased for lookup. Lines without a colon, such as the
                // blank end lines, are skipped, and a repeated header keeps its last value.
                if (ayr > 0) i.Basliklar[satirlar[k].Substring(0, ayr).Trim().ToLowerInvariant()] = satirlar[k].Substring(ayr + 1).Trim();
            }
            string uzunluk;
            if (i.Basliklar.TryGetValue("content-length", out uzunluk))
            {
                int n;
                // A missing, non-numeric, zero or negative length means no body; more than 16 MiB
                // drops the request.
                if (int.TryParse(uzunluk, out n) && n > 0)
                {
                    if (n > 16 * 1024 * 1024) return null;
                    byte[] govde = new byte[n];
                    int okunan = 0;
                    while (okunan < n)
                    {
                        int r = ns.Read(govde, okunan, n - okunan);
                        // If the client closes early, the body keeps only what arrived and is
                        // decoded as is.
                        if (r <= 0) break;
                        okunan += r;
                    }
                    i.Govde = Encoding.UTF8.GetString(govde, 0, okunan);
                }
            }
            return i;
        }

        /// <summary>
        /// Writes a complete response: status line, JSON content headers, CORS headers, Connection:
        /// close, then the body, which is empty for 204. Codes other than 200, 204 and 401 get the
        /// reason text Unprocessable Entity.
        /// </summary>
        private static void Yanit(NetworkStream ns, int kod, object govde, string origin)
        {
            string json = govde == null ? "" : new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(govde);
            byte[] gov = Encoding.UTF8.GetBytes(json);
            string durum = kod == 200 ? "OK" : kod == 204 ? "No Content" : kod == 401 ? "Unauthorized" : "Unprocessable Entity";
            StringBuilder h = new StringBuilder();
            h.Append("HTTP/1.1 " + kod + " " + durum + "\r\n");
            h.Append("Content-Type: application/json; charset=utf-8\r\n");
            h.Append("Content-Length: " + gov.Length + "\r\n");
            // Echoes the request's Origin, or * when none was sent; Vary: Origin tells caches that
            // the reply depends on it.
            h.Append("Access-Control-Allow-Origin: " + (string.IsNullOrEmpty(origin) ? "*" : origin) + "\r\n");
            h.Append("Vary: Origin\r\n");
            h.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            // X-Kopru-Anahtar must be listed, or browsers refuse to send the key header on
            // cross-origin requests.
            h.Append("Access-Control-Allow-Headers: Content-Type, X-Kopru-Anahtar\r\n");
            // Answers browser Private Network Access preflights, so pages from a public site may
            // call this loopback address.
            h.Append("Access-Control-Allow-Private-Network: true\r\n");
            h.Append("Access-Control-Max-Age: 600\r\n");
            h.Append("Connection: close\r\n\r\n");
            byte[] bas = Encoding.ASCII.GetBytes(h.ToString());
            ns.Write(bas, 0, bas.Length);
            if (gov.Length > 0) ns.Write(gov, 0, gov.Length);
            ns.Flush();
        }
    }

    // ------------------------------------------------------------------ tepsi
    public class Tepsi : ApplicationContext
    {
        /// <summary>
        /// Per-user Run key; a value under it starts the program at logon.
        /// </summary>
        private const string BaslangicAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly NotifyIcon ikon;
        private readonly Ayarlar ayar;
        private readonly Sunucu sunucu;

        /// <summary>
        /// Builds the tray icon and menu, syncs the Run entry with the saved flag, and shows the
        /// key once in a balloon. The icon falls back to the generic application icon if extraction
        /// fails.
        /// </summary>
        public Tepsi(Ayarlar a, Sunucu s)
        {
            ayar = a;
            sunucu = s;
            Icon ic;
            try { ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { ic = SystemIcons.Application; }

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Eşleştirme anahtarını göster", null, delegate(object o, EventArgs e) { AnahtarGoster(); });
            ToolStripMenuItem bas = new ToolStripMenuItem("Windows açılınca başlat");
            bas.Checked = ayar.OtomatikBaslat;
            bas.CheckOnClick = true;
            // A toggle saves settings at once and adds or removes the Run entry, keeping file and
            // registry in step.
            bas.CheckedChanged += delegate(object o, EventArgs e) { ayar.OtomatikBaslat = bas.Checked; ayar.Kaydet(); Baslangic(ayar.OtomatikBaslat); };
            menu.Items.Add(bas);
            menu.Items.Add("Günlük dosyasını aç", null, delegate(object o, EventArgs e) { try { Process.Start("notepad.exe", Ayarlar.Gunluk); } catch { } });
            menu.Items.Add(new ToolStripSeparator());
            // Stops the server first, hides the icon so it does not linger in the tray, then ends
            // the message loop.
            menu.Items.Add("Çıkış", null, delegate(object o, EventArgs e) { sunucu.Durdur(); ikon.Visible = false; ExitThread(); });

            ikon = new NotifyIcon();
            ikon.Icon = ic;
            ikon.Text = "LorvaRia Köprü " + Surum.No + " (port " + ayar.Port + ")";
            ikon.ContextMenuStrip = menu;
            ikon.Visible = true;
            ikon.DoubleClick += delegate(object o, EventArgs e) { AnahtarGoster(); };
            // Applied at every start, so the Run entry is rewritten or removed to follow the saved
            // flag.
            Baslangic(ayar.OtomatikBaslat);

            ikon.ShowBalloonTip(4000, "LorvaRia Köprü çalışıyor", "Eşleştirme anahtarı: " + ayar.Anahtar, ToolTipIcon.Info);
        }

        /// <summary>
        /// Copies the key to the clipboard and shows it with the local address; it is reached from
        /// menu and double-click events on the UI thread.
        /// </summary>
        private void AnahtarGoster()
        {
            Clipboard.SetText(ayar.Anahtar);
            MessageBox.Show(
                "Eşleştirme anahtarı (panoya kopyalandı):\n\n" + ayar.Anahtar +
                "\n\nFenveren POS > Kasa > Ayarlar > Cihazlar bölümüne yapıştırın." +
                "\nKöprü adresi: http://127.0.0.1:" + ayar.Port,
                "LorvaRia Köprü " + Surum.No, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes the quoted executable path so paths with spaces start correctly, or deletes the
        /// value without failing when it is absent. A missing key or any registry error is ignored.
        /// </summary>
        private static void Baslangic(bool acik)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BaslangicAnahtari, true))
                {
                    if (k == null) return;
                    if (acik) k.SetValue("RalbeRia", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("RalbeRia", false);
                }
            }
            catch { }
        }
    }
}
