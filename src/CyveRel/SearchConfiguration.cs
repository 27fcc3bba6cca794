/*
 * Holds the item type indexing configuration loaded through ArasHelper and the name lists derived
 * from it. Init fills the full list, splits out the root configurations and builds distinct lists
 * of all, root and non-root type names. It then asks ArasHelper which of those types are
 * non-versionable and flags each root configuration and its indexed types as unique or not.
 * Callers read these lists or check a name with IsRootItemType.
 */
using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CyveRel
{
    public class SearchConfiguration
    {
        private const string _sConfigurationErrorMessage = "Configuration error: {0}.";

        private List<ItemTypeConfiguration> _lstConfiguration;
        private List<ItemTypeConfiguration> _lstRootConfiguration;
        private List<string> _lstRootItemTypes;
        /// <summary>
        /// Not set by the constructor, so lstNonRootItemTypes is null until Init assigns it.
        /// </summary>
        private List<string> _lstNonRootItemTypes;
        private List<string> _lstItemTypes;
        private List<string> _lstNonVersionableItemTypes;

        public SearchConfiguration()
        {
            _lstConfiguration = new List<ItemTypeConfiguration>();
            _lstRootConfiguration = new List<ItemTypeConfiguration>();
            _lstItemTypes = new List<string>();
            _lstRootItemTypes = new List<string>();
            _lstNonVersionableItemTypes = new List<string>();
        }

        public List<ItemTypeConfiguration> lstConfiguration
        {
            get
            {
                return _lstConfiguration;
            }
        }

        public List<ItemTypeConfiguration> lstRootConfiguration
        {
            get
            {
                return _lstRootConfiguration;
            }
        }

        /// <summary>
        /// Keeps one configuration per IndexedTypeName and prefers a root one: sorting by name and
        /// then by !IsRoot puts roots first, since false sorts before true. With a root and a
        /// non-root entry for Part, the root entry is returned; the list is rebuilt on every read.
        /// </summary>
        public List<ItemTypeConfiguration> lstUniqueConfiguration
        {
            get
            {
                List<ItemTypeConfiguration> lstConfig = new List<ItemTypeConfiguration>();

                foreach (ItemTypeConfiguration config in _lstConfiguration.OrderBy(c => c.IndexedTypeName).ThenBy(c => !c.IsRoot))
                {
                    ItemTypeConfiguration find = lstConfig.Find(c => String.Equals(c.IndexedTypeName, config.IndexedTypeName));
                    if (find == null)
                    {
                        lstConfig.Add(config);
                    }
                }

                return lstConfig;
            }
        }

        public List<string> lstNonRootItemTypes
        {
            get
            {
                return _lstNonRootItemTypes;
            }
        }

        public List<string> lstRootItemTypes
        {
            get
            {
                return _lstRootItemTypes;
            }
        }

        public List<string> lstItemTypes
        {
            get
            {
                return _lstItemTypes;
            }
        }

        public List<string> lstNonVersionableItemTypes
        {
            get
            {
                return _lstNonVersionableItemTypes;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public void Init(ArasHelper arasHelper)
        {
            try
            {
                // The order matters: the name lists read lstConfiguration, the non-versionable
                // lookup needs _lstItemTypes, and the uniqueness pass needs _lstRootConfiguration.
                _lstConfiguration = arasHelper.LoadConfigurations();
                // FindAll returns a new list, so clearing _lstConfiguration later leaves the root
                // list intact.
                _lstRootConfiguration = _lstConfiguration.FindAll(configuration => configuration.IsRoot);
                _lstRootItemTypes = GetRootItemTypesList();
                _lstNonRootItemTypes = GetNonRootItemTypesList();
                _lstItemTypes = GetItemTypesList();
                _lstNonVersionableItemTypes = arasHelper.GetNonVersionableItemTypes(_lstItemTypes);
                UpdateRootConfigurations();
            }
            catch (Exception ex)
            {
                ServiceLogger.Instance.WriteLogMsg(string.Format(_sConfigurationErrorMessage, ex.Message));
                // Fields assigned before the failure keep their new values; the error is logged
                // and rethrown as AppException.
                throw new AppException(string.Format(_sConfigurationErrorMessage, ex.Message));
            }

            // An empty configuration is only logged and is not treated as an error.
            if (_lstConfiguration.Count == 0)
            {
                ServiceLogger.Instance.WriteLogMsg(string.Format(_sConfigurationErrorMessage, "ItemTypes are not selected"));
            }
        }

        /// <summary>
        /// Only the full list is emptied; the root list and the name lists keep their contents.
        /// </summary>
        public void Clear()
        {
            _lstConfiguration.Clear();
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public List<string> GetItemTypesList()
        {
            List<string> lstItemTypeNames = new List<string>();
            foreach (ItemTypeConfiguration configuration in lstConfiguration)
            {
                lstItemTypeNames.Add(configuration.IndexedTypeName);
            }
            // Distinct keeps the first occurrence of each name, so the list follows configuration
            // order without repeats.
            return lstItemTypeNames.Distinct().ToList();
        }

        private List<string> GetRootItemTypesList()
        {
            List<string> lstItemTypeNames = new List<string>();
            foreach (ItemTypeConfiguration configuration in lstConfiguration)
            {
                if (configuration.IsRoot)
                {
                    lstItemTypeNames.Add(configuration.IndexedTypeName);
                }
            }
            return lstItemTypeNames.Distinct().ToList();
        }

        private List<string> GetNonRootItemTypesList()
        {
            List<string> lstItemTypeNames = new List<string>();
            foreach (ItemTypeConfiguration configuration in lstConfiguration)
            {
                if (!configuration.IsRoot)
                {
                    lstItemTypeNames.Add(configuration.IndexedTypeName);
                }
            }
            return lstItemTypeNames.Distinct().ToList();
        }

        /// <summary>
        /// Exact, case-sensitive match against the root names gathered in Init.
        /// </summary>
        public bool IsRootItemType(string sItemType)
        {
            return _lstRootItemTypes.Contains(sItemType);
        }

        /// <summary>
        /// Checks each root configuration, and each type it indexes, against all root
        /// configurations.
        /// </summary>
        private void UpdateRootConfigurations()
        {
            foreach (ItemTypeConfiguration configuration in _lstRootConfiguration)
            {
                configuration.IsUnique = IsUniqueConfiguration(configuration);

                foreach (ItemTypeConfiguration config in configuration.IndexedTypes)
                {
                    config.IsUnique = IsUniqueConfiguration(config);
                }
            }
        }

        /// <summary>
        /// Counts hits across root configurations: one when a root has the same name and one when
        /// any of its indexed types has it; the type is unique while the total stays at most 1. For
        /// example, Document as a root plus Document among the indexed types of root Part gives 2,
        /// so both entries are flagged as not unique.
        /// </summary>
        private bool IsUniqueConfiguration(ItemTypeConfiguration configuration)
        {
            bool bIsUnique = true;
            int iCount = 0;

            foreach (ItemTypeConfiguration rootConfig in _lstRootConfiguration)
            {
                if (string.Equals(rootConfig.IndexedTypeName, configuration.IndexedTypeName))
                {
                    iCount++;
                }

                // Find adds at most one hit per root, even if several of its indexed types share
                // the name.
                if (rootConfig.IndexedTypes.Find(c => c.IndexedTypeName == configuration.IndexedTypeName) != null)
                {
                    iCount++;
                }

                if (iCount > 1)
                {
                    bIsUnique = false;
                    break;
                }
            }

            return bIsUnique;
        }
    }
}
