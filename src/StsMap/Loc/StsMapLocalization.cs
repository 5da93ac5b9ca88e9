/*
 * Holds one batch localization for jade box templates, read from the plugin's directory source
 * under the "jadeboxes" suffix with Chinese as the export locale.
 */
using LBoLEntitySideloader.Resource;

namespace StsMap.Localization
{
    public sealed class StsMapLocalization
    {        
        public static string Jadeboxes = "jadeboxes";

        public static BatchLocalization jadeboxLoc = new BatchLocalization(
            source: BepinexPlugin.directorySource,
            templateType: typeof(LBoLEntitySideloader.Entities.JadeBoxTemplate),
            locFilesLocationSuffix: Jadeboxes,
            exportToLocFilesLocation: LBoL.Core.Locale.Zh);

        /// <summary>
        /// Initializes the localization files
        /// </summary>
        public static void Init()
        {
            // The plugin's Awake calls this before EntityManager.RegisterSelf.
            jadeboxLoc.DiscoverAndLoadLocFiles(Jadeboxes);
        }
    }
}
