/*
 * Contract exposing a read-only Ad and methods Test and Satis that exchange string-keyed object
 * dictionaries.
 */
using System.Collections.Generic;

namespace LorvaRia.Kopru
{
    public interface IOkc
    {
        string Ad { get; }

        Dictionary<string, object> Test(Dictionary<string, object> baglanti);

        Dictionary<string, object> Satis(Dictionary<string, object> baglanti, Dictionary<string, object> satis);
    }
}
