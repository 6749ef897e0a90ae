// Stand-in for the iTunes COM type library (iTunesLib), which this machine lacks: the members that
// SBSearch calls, over the library text file that ITUNES_LIBRARY names (see README), one
// tab-separated record a line: track, playlist and selected lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace iTunesLib
{
    public interface IITTrack
    {
        string Name { get; }
        string Artist { get; }
        string Album { get; }
    }

    public interface IITFileOrCDTrack : IITTrack
    {
        string Location { get; }
    }

    public interface IITTrackCollection
    {
        int Count { get; }
        IITTrack this[int index] { get; }
    }

    public interface IITPlaylist
    {
        string Name { get; }
    }

    public interface IITUserPlaylist : IITPlaylist
    {
        void AddFile(string filePath);
    }

    public class iTunesAppClass
    {
        private static string LibraryPath => Environment.GetEnvironmentVariable("ITUNES_LIBRARY");

        private static List<string[]> Records(string kind) =>
            File.ReadAllLines(LibraryPath).Select(line => line.Split('\t')).Where(f => f[0] == kind).ToList();

        /// <summary>The tracks selected in iTunes, or null when none is.</summary>
        public IITTrackCollection SelectedTracks
        {
            get
            {
                List<string[]> tracks = Records("track");
                List<IITTrack> selected = Records("selected")
                    .SelectMany(s => tracks.Where(t => t[1] == s[1]).Take(1))
                    .Select(t => (IITTrack)new Track(t)).ToList();
                return selected.Count == 0 ? null : new TrackCollection(selected);
            }
        }

        /// <summary>
        /// Nothing is written here, unlike iTunes, which adds the new playlist to its library at
        /// once. A playlist that never gets a file leaves no line in the library file.
        /// </summary>
        public IITPlaylist CreatePlaylist(string playlistName) => new UserPlaylist(playlistName);

        private class Track : IITFileOrCDTrack
        {
            private readonly string[] fields;
            public Track(string[] fields) { this.fields = fields; }
            public string Location => fields[1];
            public string Name => fields[2];
            public string Artist => fields[3];
            public string Album => fields[4];
        }

        private class TrackCollection : IITTrackCollection
        {
            private readonly List<IITTrack> tracks;
            public TrackCollection(List<IITTrack> tracks) { this.tracks = tracks; }
            public int Count => tracks.Count;
            public IITTrack this[int index] => tracks[index - 1];
        }

        private class UserPlaylist : IITUserPlaylist
        {
            public UserPlaylist(string name) { Name = name; }
            public string Name { get; }
            /// <summary>
            /// This only appends a playlist line and returns nothing. iTunes also adds the file to
            /// the library as a track and returns a status object for the operation.
            /// </summary>
            public void AddFile(string filePath) =>
                File.AppendAllText(LibraryPath, "playlist\t" + Name + "\t" + filePath + "\n");
        }
    }
}
