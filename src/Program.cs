/*
 * Starts one instance per machine session: reads flags, takes a named mutex, loads Ayarlar and
 * starts a Sunucu. In background mode it blocks until the parent process exits, or indefinitely;
 * otherwise it runs a Tepsi form.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace LorvaRia.Kopru
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool arkaPlan = Array.IndexOf(args, "--arka-plan") >= 0;
            string kaynak = null;
            int ebeveyn = 0;
            foreach (string arg in args)
            {
                if (arg.StartsWith("--kaynak=")) kaynak = arg.Substring(9).Trim().TrimEnd('/');
                // A missing or non-numeric value leaves ebeveyn at 0, which disables parent
                // watching.
                if (arg.StartsWith("--ebeveyn=")) int.TryParse(arg.Substring(10), out ebeveyn);
            }

            bool ilkMi;
            // ilkMi is false when another process already owns the named mutex.
            using (var mutex = new Mutex(true, "RalbeRia", out ilkMi))
            {
                if (!ilkMi) { if (!arkaPlan) MessageBox.Show("LorvaRia Köprü zaten çalışıyor (saatin yanındaki simge).", "LorvaRia Köprü"); return; }

                Ayarlar ayar = Ayarlar.Yukle();
                var sunucu = new Sunucu(ayar) { GuvenilenKaynak = kaynak };
                try { sunucu.Baslat(); }
                catch (Exception ex)
                {
                    // Logged even in background mode, where no dialog appears.
                    Ayarlar.Yaz("Port " + ayar.Port + " açılamadı: " + ex.Message);
                    if (!arkaPlan) MessageBox.Show("Port " + ayar.Port + " açılamadı: " + ex.Message, "LorvaRia Köprü", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Ayarlar.Yaz("Köprü başladı, port " + ayar.Port + (kaynak != null ? ", kaynak " + kaynak : ""));

                if (arkaPlan)
                {
                    // Verilen süreç çıkınca kendimiz de kapanırız.
                    if (ebeveyn > 0)
                    {
                        // If the id is not running, the exception is swallowed and the server
                        // stops at once.
                        try { Process.GetProcessById(ebeveyn).WaitForExit(); } catch { }
                        sunucu.Durdur();
                        return;
                    }
                    // Without a parent id, the thread sleeps forever to keep the server running.
                    Thread.Sleep(Timeout.Infinite); return;
                }

                Application.EnableVisualStyles();
                Application.Run(new Tepsi(ayar, sunucu));
            }
        }
    }
}
