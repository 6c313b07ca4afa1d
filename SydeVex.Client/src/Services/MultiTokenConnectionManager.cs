/*
 * Keeps one presence session running per stored token and turns their reports into a token list
 * and an overall status. Start loads saved tokens and Add creates new ones. Both go through
 * AddCore, which records a TokenViewModel, registers a TokenConnection under the token's id,
 * persists when asked, and starts the connection. Each connection runs a PresenceService on a
 * background task and posts its changes to the WPF dispatcher, where the matching view model is
 * updated and TokenChanged and AggregateStateChanged are raised. A network address change restarts
 * every connection under _gate, and the servers the tokens report feed the TORROREX.ini preview
 * and write.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SydeVex.Core;
using SydeVex.Core.Diagnostics;
using SydeVex.Core.Transport;

namespace SydeVex.Client.Services
{
    public sealed class MultiTokenConnectionManager : IDisposable
    {
        /// <summary>
        /// Owns the background presence session for one token. Start can be called again at any
        /// time, because it tears down the previous controller and cancellation source before
        /// building new ones. The HttpClient lasts for the whole object and is reused across
        /// restarts.
        /// </summary>
        private sealed class TokenConnection : IDisposable
        {
            private readonly Action<TokenConnection, PresenceChangedEventArgs> _changed;
            private readonly ClientIdentity _identity;
            private CancellationTokenSource _cts;
            private PresenceController _controller;
            private readonly HttpClient _http = new HttpClient();
            public TokenConnection(Guid id, string token, Action<TokenConnection,PresenceChangedEventArgs> changed)
            {
                Id=id;Token=token;_changed=changed;
                // Each connection loads or creates the device id under the local application data
                // folder and pairs it with the machine name to form the identity that both
                // transports send.
                var deviceId=DeviceId.LoadOrCreate(DeviceIdentityPath.ForLocalApplicationData(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),CriticalErrorLog.Sink);
                _identity=new ClientIdentity(deviceId,Environment.MachineName);
            }
            public Guid Id {get;}
            public string Token {get;}
            public void Start()
            {
                // Stop runs first so a restart detaches the old controller and cancels the old
                // run; otherwise two sessions would report for the same token.
                Stop();
                var endpoint=new ServerEndpoint(ServerAddress);
                var controller=new PresenceController(CriticalErrorLog.Sink);
                controller.Changed += OnChanged;
                _controller=controller;
                _cts=new CancellationTokenSource();
                var ct=_cts.Token;
                var probe=new HttpEndpointProbe(_http,endpoint);
                // PresenceService asks this factory for a transport by kind. WebSocket gets the
                // probe-backed transport, and every other kind gets HTTP polling; both carry the
                // same identity.
                var service=new PresenceService(kind=>kind==TransportKind.WebSocket
                    ? new WebSocketPresenceTransport(endpoint,probe,CriticalErrorLog.Sink,identity:_identity)
                    : new PollingPresenceTransport(endpoint,_http,CriticalErrorLog.Sink,identity:_identity),controller,
                    log:CriticalErrorLog.Sink);
                // The session runs without being awaited. A cancellation caused by Stop is
                // swallowed, and any other exception is logged so it is not left unobserved.
                Task.Run(async()=>{try{await service.RunAsync(Token,ct).ConfigureAwait(false);}catch(OperationCanceledException) when(ct.IsCancellationRequested){}catch(Exception e){CriticalErrorLog.Write("Presence connection terminated unexpectedly",e);}},ct);
            }
            public void Restart() { Start(); }
            private void OnChanged(object sender,PresenceChangedEventArgs e){_changed(this,e);}
            private void Stop()
            {
                // The handler is detached before TokenCleared, so anything the controller raises
                // while clearing never reaches the manager.
                if(_controller!=null){_controller.Changed-=OnChanged;_controller.TokenCleared();_controller=null;}
                _cts?.Cancel();
                _cts=null;
            }
            public void Dispose() {Stop();_http.Dispose();}
        }

        private static readonly string ServerAddress=Environment.GetEnvironmentVariable("SYDEVEX_SERVER_ADDRESS") ?? "https://presence.example";
        public ObservableCollection<TokenViewModel> Tokens {get;}=new ObservableCollection<TokenViewModel>();
        private readonly TokenStore _store=new TokenStore();
        private readonly TorrorexIniProvisioningService _torrorex=new TorrorexIniProvisioningService();
        private readonly Dictionary<Guid,TokenConnection> _connections=new Dictionary<Guid,TokenConnection>();
        private readonly object _gate=new object();
        /// <summary>
        /// This flag is set only when Remove empties the list, and Add clears it. An empty list
        /// that comes from startup alone leaves it false, so writing stays blocked.
        /// </summary>
        private bool _emptySetIsAuthoritative;
        private bool _disposed;
        public MultiTokenConnectionManager()
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            _torrorex.Failed += OnTorrorexProvisioningFailed;
        }
        public event EventHandler TokenChanged;
        public event EventHandler<AggregateState> AggregateStateChanged;
        public event EventHandler<TorrorexProvisioningFailedEventArgs> TorrorexProvisioningFailed;
        /// <summary>
        /// With tokens present, every token must report an authoritative server list. With none,
        /// writing is allowed only after the user removed the last token, and the write then runs
        /// with no targets.
        /// </summary>
        public bool CanWriteTorrorexIni=>Tokens.Count==0
            ? _emptySetIsAuthoritative
            : Tokens.All(token=>token.HasAuthoritativeServerList);
        public void Start()
        {
            // Stored tokens are not persisted again because they came from the store; a single
            // aggregate state is raised after all of them are loaded.
            foreach(var storedToken in _store.Load()) AddCore(storedToken,false);
            RaiseAggregateState();
        }
        public void Add(string token)
        {
            // After trimming, blank tokens and exact ordinal duplicates are ignored. For example,
            // " abc " matches an existing "abc", but "ABC" does not.
            var normalized=token.Trim();
            if(string.IsNullOrWhiteSpace(normalized)||Tokens.Any(item=>string.Equals(item.Token,normalized,StringComparison.Ordinal))) return;
            AddCore(new StoredToken(Guid.NewGuid(),normalized),true);
            _emptySetIsAuthoritative=false;
        }
        public void Remove(Guid id)
        {
            lock(_gate)
            {
                TokenConnection connection;
                // The connection is disposed before the model is removed. A change it had already
                // queued is then dropped by the null check in OnConnectionChanged.
                if(_connections.TryGetValue(id,out connection)) {connection.Dispose();_connections.Remove(id);}
                var match=Tokens.FirstOrDefault(item=>item.Id==id);
                if(match!=null) Tokens.Remove(match);
                Persist();
            }
            // Events are raised after the lock is released, so handlers never run while holding
            // _gate.
            if(Tokens.Count==0) _emptySetIsAuthoritative=true;
            TokenChanged?.Invoke(this,EventArgs.Empty);
            RaiseAggregateState();
        }
        private void AddCore(StoredToken token,bool persist)
        {
            // The model and the connection, including its device id lookup, are built before
            // taking the lock.
            var model=new TokenViewModel(token);
            var connection=new TokenConnection(token.Id,token.Value,OnConnectionChanged);
            lock(_gate)
            {
                Tokens.Add(model);
                _connections.Add(token.Id,connection);
                if(persist) Persist();
                // The connection starts under the lock, so a network change cannot restart it
                // halfway. Its Changed callbacks are marshalled to the dispatcher, not run under _gate.
                connection.Start();
            }
            TokenChanged?.Invoke(this,EventArgs.Empty);
        }
        /// <summary>
        /// This runs on the presence background thread. The work is posted with BeginInvoke so
        /// Tokens and the events are handled on the dispatcher thread; the change is dropped when
        /// Application.Current is null.
        /// </summary>
        private void OnConnectionChanged(TokenConnection connection,PresenceChangedEventArgs change)
        {
            Action apply=()=>
            {
                var model=Tokens.FirstOrDefault(item=>item.Id==connection.Id);
                if(model==null) return;
                model.Update(change);
                TokenChanged?.Invoke(this,EventArgs.Empty);
                RaiseAggregateState();
            };
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(apply);
        }
        /// <summary>
        /// Restarts happen under _gate so they cannot interleave with Add, Remove or Dispose
        /// changing _connections.
        /// </summary>
        private void OnNetworkAddressChanged(object sender,EventArgs e)
        {
            lock(_gate) foreach(var connection in _connections.Values) connection.Restart();
        }
        private void OnTorrorexProvisioningFailed(object sender,TorrorexProvisioningFailedEventArgs e)
        {
            TorrorexProvisioningFailed?.Invoke(this,e);
        }
        /// <summary>
        /// Returns -2 when CanWriteTorrorexIni blocks the write, which keeps it distinct from the
        /// service's -1 for failure. Otherwise it returns the number of locations processed.
        /// </summary>
        public async Task<int> WriteTorrorexIniAsync(CancellationToken ct=default(CancellationToken))
        {
            if(!CanWriteTorrorexIni) return -2;
            return await _torrorex.SynchronizeAsync(CurrentTorrorexTargets(),ct).ConfigureAwait(false);
        }
        public TorrorexWritePreview CreateTorrorexIniPreview()
        {
            return CanWriteTorrorexIni ? _torrorex.CreatePreview(CurrentTorrorexTargets()) : null;
        }
        /// <summary>
        /// Flattens every token's servers, keeping those with access and a non-blank domain. The
        /// domain becomes the target name, and a null version later matches every year.
        /// </summary>
        private TorrorexServerTarget[] CurrentTorrorexTargets()
        {
            return Tokens.SelectMany(token=>token.Servers)
                .Where(server=>server.HasAccess && !string.IsNullOrWhiteSpace(server.Domain))
                .Select(server=>new TorrorexServerTarget(server.Domain,server.Version)).ToArray();
        }
        private void Persist() {_store.Save(Tokens.Select(item=>new StoredToken(item.Id,item.Token)));}
        /// <summary>
        /// Checks run in priority order: an empty list gives NoTokens, any Rejected wins over any
        /// InvalidIdentity, then all Online gives Connected and all Offline gives Offline. For
        /// example, one Online and one Offline token give Attention.
        /// </summary>
        private void RaiseAggregateState()
        {
            AggregateState state;
            if(Tokens.Count==0) state=AggregateState.NoTokens;
            else if(Tokens.Any(token=>token.State==PresenceState.Rejected)) state=AggregateState.Rejected;
            else if(Tokens.Any(token=>token.State==PresenceState.InvalidIdentity)) state=AggregateState.InvalidIdentity;
            else if(Tokens.All(token=>token.State==PresenceState.Online)) state=AggregateState.Connected;
            else if(Tokens.All(token=>token.State==PresenceState.Offline)) state=AggregateState.Offline;
            else state=AggregateState.Attention;
            AggregateStateChanged?.Invoke(this,state);
        }
        public void Dispose()
        {
            if(_disposed) return;
            _disposed=true;
            // Unsubscribing first stops new network-triggered restarts before the connections are
            // disposed.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _torrorex.Failed -= OnTorrorexProvisioningFailed;
            // The lock waits out a network change handler that is already restarting connections.
            lock(_gate)
            {
                foreach(var connection in _connections.Values) connection.Dispose();
                _connections.Clear();
            }
            _torrorex.Dispose();
        }
    }
}
