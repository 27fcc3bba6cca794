/*
 * One indexed item type. A root lists the types indexed with it in IndexedTypes, which the
 * constructor starts empty so that ArasHelper.LoadConfigurations can add to it directly.
 */
using System.Collections.Generic;

namespace ArasES_Models
{
    public class ItemTypeConfiguration
    {
        public ItemTypeConfiguration()
        {
            IndexedTypes = new List<ItemTypeConfiguration>();
        }

        public string IndexedTypeName { get; set; }
        public bool IsRoot { get; set; }
        public bool IsUnique { get; set; }

        // The types indexed with a root.
        public List<ItemTypeConfiguration> IndexedTypes { get; private set; }
    }
}
