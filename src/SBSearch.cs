/*
 * Takes the first selected iTunes track as the seed and asks the analysis service for similar
 * track locations, using the current UserPrefs. It then fills a newly created iTunes playlist with
 * those locations. search reports its outcomes in balloon tips through the tray icon, so
 * setNotifyIcon must be called first. numTracksProcessed is set by other code; search only reads
 * it for the "nothing found" message.
 */
using System;
using System.Windows.Forms;
using iTunesLib;
using SoundBiteClient.Properties;

namespace SoundBiteClient
{
    /// <summary>
    /// Makes an iTunes playlist of the tracks that the analysis service finds most like the seed
    /// track selected in iTunes, and tells the outcome in a balloon tip on the tray icon.
    /// </summary>
    public class SBSearch
    {
        private const int BALLOON_TIMEOUT_MS = 5000;
        private iTunesAppClass iTunesApp;
        private SBServer.soundbite sbserver;
        private NotifyIcon notifyIcon;
        public int numTracksProcessed;

        public SBSearch()
        {
            iTunesApp = new iTunesAppClass();
            sbserver = new SBServer.soundbite();
        }

        public void setNotifyIcon(NotifyIcon notifyIcon)
        {
            this.notifyIcon = notifyIcon;
        }

        public void search()
        {
            IITTrackCollection selectedTracks = iTunesApp.SelectedTracks;
            // No selection can come as null or as an empty collection. Either one ends the search
            // here with a message, before the service is called.
            if (selectedTracks == null || selectedTracks.Count == 0)
            {
                showBalloon("No seed track", "Please select a seed track in iTunes first.");
                return;
            }
            // The collection is 1-based, as in iTunes.
            IITFileOrCDTrack seed = (IITFileOrCDTrack)selectedTracks[1];
            UserPrefs prefs = UserPrefs.Default;
            String[] locations;
            try
            {
                // This SOAP call blocks until the service answers. Any exception from it, or from
                // the split, is caught below, and no playlist is made.
                String result = sbserver.search(seed.Location, prefs.ntracks, prefs.sublibrary,
                    prefs.excludeSeedArtist, prefs.excludeSeedAlbum);
                // The answer has one location per line. RemoveEmptyEntries drops blank lines, so
                // an empty answer gives an empty array rather than one empty entry.
                locations = result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while searching for similar tracks : " + e.ToString());
                showBalloon("Search failed", "Could not reach the SoundBite service. Please try again in a moment.");
                return;
            }
            if (locations.Length == 0)
            {
                showBalloon("No similar tracks found", "No similar tracks found yet. "
                    + numTracksProcessed + " tracks have been analysed so far.");
                return;
            }
            // The replacements run in this order, so a "%t" or "%n" inside the artist's name is
            // replaced as well. For example, the pattern "%a: %t (%n)" with Song A by Art1 and 3
            // locations gives "Art1: Song A (3)".
            String name = prefs.playlistname.Replace("%a", seed.Artist).Replace("%t", seed.Name)
                .Replace("%n", locations.Length.ToString());
            // A new playlist is requested on every call; nothing here looks for an existing
            // playlist with the same name.
            IITUserPlaylist playlist = (IITUserPlaylist)iTunesApp.CreatePlaylist(name);
            foreach (String location in locations)
            {
                playlist.AddFile(location);
            }
            Console.WriteLine("Created playlist " + name + " with " + locations.Length + " tracks.");
            showBalloon("Playlist created", "Created playlist \"" + name + "\" with " + locations.Length + " tracks.");
        }

        public void deinterfaceWithiTunes()
        {
            // After this, iTunesApp is null, so search must not be called again on this object.
            iTunesApp = null;
        }

        private void showBalloon(String title, String text)
        {
            // The title and text must be set before ShowBalloonTip, which shows whatever the icon
            // holds at that moment; the balloon is asked to stay up for 5000 ms.
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = text;
            notifyIcon.ShowBalloonTip(BALLOON_TIMEOUT_MS);
        }
    }
}
