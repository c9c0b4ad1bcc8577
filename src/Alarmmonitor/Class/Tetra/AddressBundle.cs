using System.Collections.Generic;
using Localization;

namespace Alarmmonitor.Class.Tetra
{
    // One address bundle of a group: "type, name, address1, address2, …"

    public class AddressBundle
    {
        public int Type { get; set; }
        public string Name { get; set; } = StringTable.GetCachedString20();

        // The subscriber / group numbers this bundle carries
        public List<string> Addresses { get; set; } = new();

        /// <summary>
        /// Type 0 has no name of its own and falls to the unknown name, even though StatusAddresses
        /// still reads its addresses.
        /// </summary>
        public string TypeName => Type switch
        {
            1 => StringTable.GetCachedString182(),
            2 => StringTable.BundleTypeName2(),
            3 => StringTable.BundleTypeName3(),
            _ => StringTable.UnknownBundleTypeName()
        };
    }
}
