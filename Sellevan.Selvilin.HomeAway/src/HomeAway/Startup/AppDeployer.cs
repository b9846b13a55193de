using System.IO;
using Crestron.SimplSharp;
using Sellevan.Selvilin.HomeAway.Licensing;

namespace Sellevan.Selvilin.HomeAway.Startup
{
    /// <summary>
    /// Puts the "Diagnostics &amp; Setup" page, embedded in the driver, into the processor's web root.
    /// </summary>
    public static class AppDeployer
    {
        /// <summary>The page's folder under the web root, and under the web route.</summary>
        public const string AppFolder = "SELLEVAN.HomeAway/";

        public const string PageName = "index.html";

        private const string PageResource = "Sellevan.Selvilin.HomeAway.SetupPage.html";

        /// <summary>Writes the page over any older copy, so an updated driver serves its own page.</summary>
        public static void Deploy()
        {
            var folder = CrestronFileHelperClass.BaseWebPath + AppFolder;
            Directory.CreateDirectory(folder);

            using (var page = typeof(AppDeployer).Assembly.GetManifestResourceStream(PageResource))
            using (var file = File.Create(Path.Combine(folder, PageName)))
            {
                page.CopyTo(file);
            }

            CrestronConsole.PrintLine("[HomeAway] Setup page deployed to " + folder + PageName + ".");
        }
    }
}
