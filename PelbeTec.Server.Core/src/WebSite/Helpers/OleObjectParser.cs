/*
 * Builds a CfbReader over the OLE2 bytes, which throws on invalid data, then returns every
 * directory entry with its stream content plus the parsed Ole10Native payload, or null.
 */
using System.Collections.Generic;
using System.Linq;
using WebSite.Helpers;

namespace WebSite.Helpers
{
    public static class OleObjectParser
    {
        public static (CfbReader.Ole10NativeData? native, List<CfbReader.EntryInfo> all) Parse(byte[] oleObjectBin)
        {
            var cfb = new CfbReader(oleObjectBin);
            var all = cfb.Entries.ToList();
            var native = cfb.TryExtractOle10Native();
            return (native, all);
        }
    }
}
