/* Windows biriktiricisinin (winspool.drv) bu makinedeki yerine geçeni: yalnız HamYazici'nin
   çağırdığı işlevler, DllImport'larındaki ad ve imzalarla (dizgiler UTF-16). Her ham iş CUPS'a
   verilir; CUPS'un tanımadığı yazıcı açılamaz. stubs/kur.sh bunu libwinspool.drv.so olarak derler. */
#include <cups/cups.h>
#include <stdint.h>

typedef struct { const uint16_t *ad, *cikis_dosyasi, *veri_turu; } BelgeBilgisi;

/* UTF-16 -> UTF-8 (yalnız BMP; yazıcı ve belge adları için yeter) */
static void utf8(const uint16_t *w, char *c, size_t n)
{
    size_t i = 0;
    for (; w && *w && i + 4 < n; w++) {
        if (*w < 0x80) c[i++] = (char)*w;
        else if (*w < 0x800) { c[i++] = 0xC0 | (*w >> 6); c[i++] = 0x80 | (*w & 0x3F); }
        else { c[i++] = 0xE0 | (*w >> 12); c[i++] = 0x80 | ((*w >> 6) & 0x3F); c[i++] = 0x80 | (*w & 0x3F); }
    }
    c[i] = 0;
}

int OpenPrinterW(const uint16_t *yazici, cups_dest_t **h, void *varsayilan)
{
    char ad[512];
    utf8(yazici, ad, sizeof ad);
    *h = cupsGetNamedDest(CUPS_HTTP_DEFAULT, ad, NULL);
    return *h != NULL;
}

int ClosePrinter(cups_dest_t *h)
{
    cupsFreeDests(1, h);
    return 1;
}

uint32_t StartDocPrinterW(cups_dest_t *h, uint32_t seviye, const BelgeBilgisi *bilgi)
{
    char ad[512];
    utf8(bilgi->ad, ad, sizeof ad);
    int is = cupsCreateJob(CUPS_HTTP_DEFAULT, h->name, ad, 0, NULL);
    if (is <= 0 || cupsStartDocument(CUPS_HTTP_DEFAULT, h->name, is, ad, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        return 0;
    return (uint32_t)is;
}

int StartPagePrinter(cups_dest_t *h) { return 1; }
int EndPagePrinter(cups_dest_t *h) { return 1; }

int WritePrinter(cups_dest_t *h, const void *veri, uint32_t uzunluk, uint32_t *yazilan)
{
    *yazilan = cupsWriteRequestData(CUPS_HTTP_DEFAULT, veri, uzunluk) == HTTP_STATUS_CONTINUE ? uzunluk : 0;
    return *yazilan == uzunluk;
}

int EndDocPrinter(cups_dest_t *h)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, h->name) == IPP_STATUS_OK;
}
