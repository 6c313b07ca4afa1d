namespace SydeVex.Core.Transport
{
    using System;

    /// <summary>
    /// Точка подключения: все адреса выводятся из одного базового, чтобы опрос и
    /// WebSocket всегда шли к одному и тому же серверу.
    ///
    /// Схема задаётся базовым адресом: http → ws, https → wss.
    /// </summary>
    public sealed class ServerEndpoint
    {
        public ServerEndpoint(string baseAddress)
        {
            if (string.IsNullOrWhiteSpace(baseAddress))
            {
                throw new ArgumentException("Базовый адрес не задан.", nameof(baseAddress));
            }

            Uri baseUri;
            try
            {
                baseUri = new Uri(baseAddress.TrimEnd('/') + "/", UriKind.Absolute);
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException(
                    "Не удалось разобрать адрес '" + baseAddress + "'. Ожидается вид https://cp.example.ru",
                    nameof(baseAddress), ex);
            }

            if (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException(
                    "Ожидается http или https, получено '" + baseUri.Scheme + "'.", nameof(baseAddress));
            }

            BaseUri = baseUri;
            StateUri = new Uri(baseUri, "api/v1/state");

            // WebSocket: http → ws, https → wss, на том же хосте и порту, что и остальной трафик.
            string socketScheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            var socket = new UriBuilder(new Uri(baseUri, "ws")) { Scheme = socketScheme };
            SocketUri = socket.Uri;
        }

        public Uri BaseUri { get; }

        public Uri StateUri { get; }

        public Uri SocketUri { get; }

        public override string ToString()
        {
            // This is the normalised address, always ending in a slash, not the raw string that
            // was passed in.
            return BaseUri.ToString();
        }
    }
}
