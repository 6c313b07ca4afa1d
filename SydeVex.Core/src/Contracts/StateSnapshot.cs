namespace SydeVex.Core.Contracts
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>Тело ответа <c>GET /api/v1/state</c>: пользователь, его серверы и адрес подключения.</summary>
    public sealed class StateSnapshot
    {
        public string User { get; set; }

        /// <summary>Не null и после разбора ответа, где серверов нет или они null.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ServerInfo> Servers { get; set; } = new List<ServerInfo>();

        /// <summary>Может отсутствовать.</summary>
        public AccessInfo Access { get; set; }
    }

    /// <summary>Сервер Revit Server, который открывает токен.</summary>
    public sealed class ServerInfo
    {
        public string Title { get; set; }

        public string Name { get; set; }

        public bool Access { get; set; }

        public int? Version { get; set; }
    }

    /// <summary>Адрес, с которого сервер видит клиента, и подтверждён ли он.</summary>
    public sealed class AccessInfo
    {
        public string Ip { get; set; }

        public bool Confirmed { get; set; }
    }
}
