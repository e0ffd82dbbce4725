/*
 * Plain data types for a release manifest, its Windows installer and the installer's download
 * pieces. They also hold key-change records and download progress reports. Releases.Parse fills
 * them and requires that the piece sizes sum exactly to the installer's Size.
 */
using System;
using System.Collections.Generic;

namespace LumiLauncher
{
    public class Part
    {
        public string Name;
        public long Size;
        public string Sha256;
    }

    public class WindowsInstaller
    {
        public string File;
        public long Size;
        public string Sha256;
        public string Base;
        public List<Part> Parts = new List<Part>();
    }

    public class Release
    {
        public string Version;
        public string Released;
        public string Notes;
        public string LauncherMin;
        public WindowsInstaller Windows;
        /// <summary>
        /// These hold the exact bytes that were verified and the trimmed signature text, rather
        /// than a re-serialized copy.
        /// </summary>
        public byte[] ManifestBytes;
        public string Signature;
    }

    public class NotSignedException : Exception
    {
        public NotSignedException(string message) : base(message) { }
    }

    public class KeyChange
    {
        public int Seq;
        public byte[] NewKey;
    }

    public class DownloadProgress
    {
        public long Done;
        public long Total;
        public int Piece;
        public int Pieces;
        public string Stage;
    }
}
