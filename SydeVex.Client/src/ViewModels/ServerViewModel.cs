using System;
using System.Windows.Media;
using SydeVex.Client.Services;

namespace SydeVex.Client.ViewModels
{
    /// <summary>
    /// Wraps one server record for display and turns missing fields into fallback text.
    /// </summary>
    public sealed class ServerViewModel
    {
        public ServerViewModel(SydeVex.Core.Contracts.ServerInfo server)
        {
            // A null or whitespace title shows a Russian placeholder instead, and a null name
            // becomes an empty domain.
            Title = string.IsNullOrWhiteSpace(server.Title) ? "Без названия" : server.Title;
            Domain = server.Name ?? string.Empty;
            HasAccess = server.Access;
            Version = server.Version;
        }

        public string Title { get; }
        public string Domain { get; }
        public bool HasAccess { get; }
        public int? Version { get; }
        /// <summary>
        /// Without a version, a Russian "not specified" label is shown instead of the version text.
        /// </summary>
        public string VersionText => Version.HasValue ? $"Revit Server {Version}" : "Версия не указана";
        public string AccessText => HasAccess ? "Доступ разрешён" : "Нет доступа";
        /// <summary>
        /// Reuses the brushes exposed by TokenViewModel, so access colors match the token view.
        /// </summary>
        public Brush AccessBrush => HasAccess ? TokenViewModel.SuccessBrush : TokenViewModel.MutedBrush;
    }
}
