/*
 * Keeps server names in TORROREX.ini files in line with a target list while tracking which entries
 * it added itself. The service finds files and their years, works out the desired names for each
 * year, and reconciles each file's lines against the names recorded as owned. It writes a file
 * only when its content changed and then saves the updated ownership state.
 * PhysicalTorrorexFileSystem reads a file into lines plus its encoding, newline style and trailing
 * newline flag, and writes it back with those same properties. Writes are serialized by a one-slot
 * semaphore, and failures are logged and reported to the user through the Failed event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SydeVex.Core.Diagnostics;
using SydeVex.Core.Provisioning;

namespace SydeVex.Client.Services
{
    internal sealed class PhysicalTorrorexFileSystem : ITorrorexFileSystem
    {
        public bool DirectoryExists(string path) { return Directory.Exists(path); }
        public bool FileExists(string path) { return File.Exists(path); }
        public TorrorexIniDocument Read(string path)
        {
            if(!File.Exists(path)) throw new FileNotFoundException("TORROREX.ini does not exist.",path);
            byte[] bytes;
            // Reading loops because Stream.Read may return fewer bytes than asked; it stops early
            // if the file returns nothing more.
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                bytes=new byte[stream.Length];
                int offset=0;
                while(offset<bytes.Length)
                {
                    int read=stream.Read(bytes,offset,bytes.Length-offset);
                    if(read==0) break;
                    offset+=read;
                }
            }
            // The offset skips any byte order mark so it is not decoded into the text.
            var detected=DetectEncoding(bytes);
            string text=detected.Encoding.GetString(bytes,detected.Offset,bytes.Length-detected.Offset);
            // An empty file gives no lines. Write then adds no newline, because it appends one
            // only when there are lines.
            if(text.Length==0) return new TorrorexIniDocument(Array.Empty<string>(),detected.Encoding,"\r\n",true);
            // A single CRLF anywhere makes the whole file CRLF on write. For example, "a\nb\r\n"
            // is written back with CRLF after both lines.
            string newLine=text.IndexOf("\r\n",StringComparison.Ordinal)>=0?"\r\n":"\n";
            bool trailing=text.EndsWith("\n",StringComparison.Ordinal);
            // Splitting "a\nb\n" yields "a", "b" and "". The empty last item is dropped here and
            // restored on write through TrailingNewLine.
            var content=text.Replace("\r\n","\n").Split(new[]{'\n'},StringSplitOptions.None).ToList();
            if(trailing && content.Count>0) content.RemoveAt(content.Count-1);
            return new TorrorexIniDocument(content,detected.Encoding,newLine,trailing);
        }
        public void Write(string path,TorrorexIniDocument original,IReadOnlyList<string> lines)
        {
            // Do not create directories: TORROREX.ini must remain untouched when its directory is missing.
            string directory=Path.GetDirectoryName(path);
            if(string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("TORROREX.ini path has no parent directory.");
            if(!Directory.Exists(directory)) throw new DirectoryNotFoundException("TORROREX.ini directory does not exist: "+directory);
            string text=string.Join(original.NewLine,lines);
            if(original.TrailingNewLine && lines.Count>0) text+=original.NewLine;
            // GetBytes never emits the preamble, so it is written explicitly. A file detected
            // without a byte order mark uses encodings whose preamble is empty, so it stays
            // without one.
            byte[] preamble=original.Encoding.GetPreamble();
            byte[] content=original.Encoding.GetBytes(text);
            // FileMode.Create truncates the existing file, and Flush(true) pushes the bytes
            // through to disk before the stream closes.
            using(var destination=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None))
            {
                if(preamble.Length>0) destination.Write(preamble,0,preamble.Length);
                destination.Write(content,0,content.Length);
                destination.Flush(true);
            }
        }
        /// <summary>
        /// Checks the UTF-8, UTF-16 LE and UTF-16 BE byte order marks first. Otherwise a strict
        /// UTF-8 decoder throws on invalid bytes, and the code falls back to Encoding.Default.
        /// </summary>
        private static (Encoding Encoding,int Offset) DetectEncoding(byte[] bytes)
        {
            if(HasPrefix(bytes,0xEF,0xBB,0xBF)) return (new UTF8Encoding(true),3);
            if(HasPrefix(bytes,0xFF,0xFE)) return (Encoding.Unicode,2);
            if(HasPrefix(bytes,0xFE,0xFF)) return (Encoding.BigEndianUnicode,2);
            try
            {
                var utf8=new UTF8Encoding(false,true);
                utf8.GetString(bytes);
                return (utf8,0);
            }
            catch(DecoderFallbackException)
            {
                return (Encoding.Default,0);
            }
        }
        private static bool HasPrefix(byte[] bytes,params byte[] prefix)
        {
            // A file shorter than the prefix cannot match, which also keeps the indexing below in
            // range.
            if(bytes.Length<prefix.Length) return false;
            for(int index=0;index<prefix.Length;index++) if(bytes[index]!=prefix[index]) return false;
            return true;
        }
    }

    /// <summary>
    /// Holds a file's lines without terminators plus what Write needs to reproduce its format.
    /// </summary>
    internal sealed class TorrorexIniDocument
    {
        public TorrorexIniDocument(IReadOnlyList<string> lines,Encoding encoding,string newLine,bool trailingNewLine)
        {Lines=lines;Encoding=encoding;NewLine=newLine;TrailingNewLine=trailingNewLine;}
        public IReadOnlyList<string> Lines {get;}
        public Encoding Encoding {get;}
        public string NewLine {get;}
        public bool TrailingNewLine {get;}
    }

    internal sealed class TorrorexIniProvisioningService : IDisposable
    {
        /// <summary>
        /// Maps each file path to the names this service added there, and is saved after every
        /// synchronization pass.
        /// </summary>
        private readonly ManagedTorrorexState _state;
        private readonly Exception _initializationFailure;
        private bool _disposed;
        private readonly PhysicalTorrorexFileSystem _fileSystem=new PhysicalTorrorexFileSystem();
        private readonly ManagedTorrorexStateStore _store=new ManagedTorrorexStateStore();
        /// <summary>
        /// Serializes SynchronizeAsync and CleanupAllAsync, which both change _state and the files.
        /// CreatePreview reads _state without taking it.
        /// </summary>
        private readonly SemaphoreSlim _gate=new SemaphoreSlim(1,1);
        public TorrorexIniProvisioningService()
        {
            // A damaged state file only disables synchronization.
            try {_state=_store.Load();}
            catch(Exception e)
            {_state=new ManagedTorrorexState();_initializationFailure=e;CriticalErrorLog.Write("Could not read TORROREX ownership state",e);}
        }
        public event EventHandler<TorrorexProvisioningFailedEventArgs> Failed;

        /// <summary>
        /// For each location, ordered by year, the preview lists the names the file would hold. It
        /// also flags whether any previously owned name would be dropped, compared without regard
        /// to case. On error it notifies and returns null.
        /// </summary>
        public TorrorexWritePreview CreatePreview(IEnumerable<TorrorexServerTarget> servers)
        {
            if(_disposed) throw new ObjectDisposedException(nameof(TorrorexIniProvisioningService));
            if(_initializationFailure!=null)
            {
                NotifyFailure("Не удалось прочитать данные управления TORROREX.ini. Файл оставлен без изменений.");
                return null;
            }
            try
            {
                // The targets are materialized once because they are filtered again for every
                // location.
                var targets=servers.ToList();
                return new TorrorexWritePreview(FindLocations().OrderBy(location=>location.Value).Select(location=>
                {
                    var desired=DesiredNames(targets,location.Value);
                    ManagedTorrorexFile metadata;
                    bool removes=_state.Files.TryGetValue(location.Key,out metadata) &&
                        metadata.OwnedNames.Except(desired,StringComparer.OrdinalIgnoreCase).Any();
                    return new TorrorexWritePreviewItem(location.Value,location.Key,desired,removes);
                }));
            }
            catch(Exception e)
            {
                CriticalErrorLog.Write("Could not prepare TORROREX.ini preview",e);
                NotifyFailure("Не удалось определить файлы TORROREX.ini. Проверьте доступ к папкам Autodesk в ProgramData.");
                return null;
            }
        }
        /// <summary>
        /// Returns the number of locations processed, or -1 after reporting a failure. The state
        /// check runs before waiting on the semaphore.
        /// </summary>
        public async Task<int> SynchronizeAsync(IEnumerable<TorrorexServerTarget> servers,CancellationToken ct=default(CancellationToken))
        {
            if(_disposed) throw new ObjectDisposedException(nameof(TorrorexIniProvisioningService));
            if(_initializationFailure!=null)
            {
                NotifyFailure("Не удалось прочитать данные управления TORROREX.ini. Файл оставлен без изменений.");
                return -1;
            }
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try {return SynchronizeCore(servers.ToList());}
            catch(OperationCanceledException) when(ct.IsCancellationRequested) {return -1;}
            catch(TorrorexIniWriteException e)
            {
                CriticalErrorLog.Write("Could not synchronize TORROREX.ini",e);
                NotifyFailure(BuildWriteFailureMessage(e.Paths));
                return -1;
            }
            catch(Exception e)
            {
                CriticalErrorLog.Write("Could not synchronize TORROREX.ini",e);
                NotifyFailure("Не удалось обновить TORROREX.ini. Проверьте доступ к файлам в ProgramData.");
                return -1;
            }
            finally {_gate.Release();}
        }
        public async Task<bool> CleanupAllAsync(CancellationToken ct=default(CancellationToken))
        {
            if(_disposed || _initializationFailure!=null) return false;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            // Synchronizing with no targets leaves no desired names anywhere, so the reconcile
            // pass runs against an empty list. Failures here are only logged and give false,
            // without a Failed event.
            try {SynchronizeCore(Array.Empty<TorrorexServerTarget>());return true;}
            catch(Exception e) {CriticalErrorLog.Write("Could not clean managed TORROREX.ini entries",e);return false;}
            finally {_gate.Release();}
        }
        /// <summary>
        /// Per-file I/O and access errors are collected so the other files still get processed.
        /// </summary>
        private int SynchronizeCore(IReadOnlyList<TorrorexServerTarget> servers)
        {
            var locations=FindLocations();
            var failures=new Dictionary<string,Exception>(StringComparer.OrdinalIgnoreCase);
            foreach(var location in locations)
            {
                string path=location.Key;
                try
                {
                    var desired=DesiredNames(servers,location.Value);
                    // A missing file with nothing to add is skipped and forgotten, and no file is
                    // created. A missing file that does have desired names reaches Read, whose
                    // FileNotFoundException is recorded as a failure for that path.
                    if(!_fileSystem.FileExists(path) && desired.Count==0) {_state.Files.Remove(path);continue;}
                    var document=_fileSystem.Read(path);
                    var previousOwned=_state.Files.TryGetValue(path,out var metadata)?metadata.OwnedNames:Array.Empty<string>();
                    var result=TorrorexIniSync.Reconcile(document.Lines,desired,previousOwned);
                    if(result.Changed) _fileSystem.Write(path,document,result.Lines);
                    // Paths with no owned names are removed, so the state lists only files that
                    // still hold managed entries.
                    if(result.OwnedNames.Count==0) _state.Files.Remove(path);
                    else _state.Files[path]=new ManagedTorrorexFile {OwnedNames=result.OwnedNames.ToList()};
                }
                catch(Exception e) when(e is IOException || e is UnauthorizedAccessException) {failures[path]=e;}
            }
            // The state is saved before throwing, so ownership changes for files that succeeded
            // are kept.
            _store.Save(_state);
            if(failures.Count!=0) throw new TorrorexIniWriteException(failures);
            return locations.Count;
        }
        private Dictionary<string,int> FindLocations()
        {
            string programData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Builds a path-to-year map keyed without regard to case.
            var locations=new TorrorexIniLocator(_fileSystem).FindLocations(programData,programFiles)
                .ToDictionary(location=>location.Path,location=>location.Year,StringComparer.OrdinalIgnoreCase);
            // Keep tracking previously managed files that still exist so their
            // managed names can still be cleaned.
            foreach(string path in _state.Files.Keys.Where(_fileSystem.FileExists))
            {
                int year;
                if(!locations.ContainsKey(path) && TorrorexIniLocator.TryGetYear(path,out year)) locations.Add(path,year);
            }
            return locations;
        }
        /// <summary>
        /// A target with no version goes to every year, while a versioned target goes only to the
        /// matching year. For example, a 2023 target lands only in the 2023 file; the result then
        /// passes through TorrorexIniSync.ValidNames.
        /// </summary>
        private static IReadOnlyList<string> DesiredNames(IEnumerable<TorrorexServerTarget> servers,int version)
        {
            return TorrorexIniSync.ValidNames(servers.Where(server=>!server.Version.HasValue || server.Version.Value==version)
                .Select(server=>server.Name));
        }
        private static string BuildWriteFailureMessage(IEnumerable<string> paths)
        {
            string lines=string.Join(Environment.NewLine,paths.Select(path=>
            {
                int year;
                // Paths whose year can be parsed are labelled with it; the rest are listed bare.
                return TorrorexIniLocator.TryGetYear(path,out year) ? $"- Revit Server {year}: {path}" : "- "+path;
            }));
            return "Не удалось записать следующие файлы TORROREX.ini:"+Environment.NewLine+lines+Environment.NewLine+Environment.NewLine+
                   "Проверьте, что файлы существуют и доступны вам на запись.";
        }
        private void NotifyFailure(string message)
        {
            Failed?.Invoke(this,new TorrorexProvisioningFailedEventArgs(message));
        }

        public void Dispose()
        {
            // This only sets a flag. Afterwards CreatePreview and SynchronizeAsync throw
            // ObjectDisposedException, and CleanupAllAsync returns false.
            _disposed=true;
        }
    }

    internal sealed class TorrorexServerTarget
    {
        public TorrorexServerTarget(string name,int? version) {Name=name;Version=version;}
        public string Name {get;}
        public int? Version {get;}
    }
    /// <summary>
    /// Wraps one IOException per failed path in an AggregateException. Paths are sorted without
    /// regard to case so the user message lists them in a stable order.
    /// </summary>
    internal sealed class TorrorexIniWriteException : IOException
    {
        public TorrorexIniWriteException(IReadOnlyDictionary<string,Exception> failures)
            : base("One or more TORROREX.ini files could not be updated.",new AggregateException(failures.Select(failure=>
                new IOException("TORROREX.ini update failed: "+failure.Key,failure.Value))))
        {Paths=failures.Keys.OrderBy(path=>path,StringComparer.OrdinalIgnoreCase).ToList();}
        public IReadOnlyList<string> Paths {get;}
    }

    public sealed class TorrorexProvisioningFailedEventArgs : EventArgs
    {
        public TorrorexProvisioningFailedEventArgs(string userMessage) {UserMessage=userMessage;}
        public string UserMessage {get;}
    }

    public sealed class TorrorexWritePreview
    {
        public TorrorexWritePreview(IEnumerable<TorrorexWritePreviewItem> items)
        {
            // Items are copied into an ObservableCollection when the preview is built.
            Items=new System.Collections.ObjectModel.ObservableCollection<TorrorexWritePreviewItem>(items);
        }
        public System.Collections.ObjectModel.ObservableCollection<TorrorexWritePreviewItem> Items {get;}
    }
}
