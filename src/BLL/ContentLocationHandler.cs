using System.IO;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Finds content at this device's location: a location context of the zone may name a content
    /// location, a folder that holds the zone's content files as the zone does; content found there
    /// is fetched from it rather than from the zone.
    /// </summary>
    public static class ContentLocationHandler
    {
        internal static void RegisterHandler()
        {
            Galdezo.API.Server.Content.Locate = Locate;
        }

        private static string Locate(ZoneContext context, long contentId)
        {
            Context primary = context.BLLContext.Primary ?? context.Zone.SystemContext.BLLContext.Primary;
            if (primary?.ContentLocation == null)
                return null;
            string folder = Path.Combine(primary.ContentLocation, "content", contentId.ToString());
            if (!Directory.Exists(folder))
                return null;
            LogManager.Write(LogLevel.Debug, "Content {0} is at location {1}", contentId, primary.Name);
            return folder;
        }
    }
}
