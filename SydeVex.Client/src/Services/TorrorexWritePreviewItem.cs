/*
 * Describes one planned write for the preview screen: a version number, a target file path, and
 * the server names to be written there. It also provides display strings for the version, the
 * server count and the empty case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SydeVex.Client.Services
{
    public sealed class TorrorexWritePreviewItem
    {
        public TorrorexWritePreviewItem(int version, string path, IEnumerable<string> serverNames, bool removesManagedEntries)
        {
            Version = version;
            Path = path;
            // Copies the given names into a new collection, so a null sequence throws
            // ArgumentNullException.
            ServerNames = new ObservableCollection<string>(serverNames);
            RemovesManagedEntries = removesManagedEntries;
        }

        public int Version { get; }
        public string VersionText => $"Revit Server {Version}";
        public string Path { get; }
        public ObservableCollection<string> ServerNames { get; }
        public bool HasServers => ServerNames.Count > 0;
        public bool RemovesManagedEntries { get; }
        public string CountText => $"Серверов к записи: {ServerNames.Count}";

        /// <summary>
        /// Picks between two Russian messages: one says lines previously added by the app will be
        /// removed, the other says the file stays unchanged.
        /// </summary>
        public string EmptyText => RemovesManagedEntries
            ? "Ранее добавленные приложением строки для этой версии будут удалены."
            : "Для этой версии нет серверов; файл останется без изменений.";
    }
}
