/*
 * Caches successful build and dependency-install outcomes under a key built from a hash of the
 * command's identity plus fingerprints of its inputs and artifacts, so a repeated check can return
 * the recorded result instead of running again. Enter places the cache in an AsyncLocal for the
 * calling async flow. The static ExecuteAsync and BorrowScratch read that ambient value and, when
 * none is set, run the command directly or hand out an unretained scratch copy. RunAsync
 * serializes runs of one command identity, fingerprints before and after execution, and records
 * only runs that succeeded with unchanged inputs. Retained scratch copies are disposed once the
 * cache is closed and its last scope has exited.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Core.Agent.Verification;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed class TaskBuildReuseCache:IDisposable
{
    /// <summary>
    /// Ambient cache and report callback for the current async flow; Enter sets it and its scope
    /// restores the previous value.
    /// </summary>
    static readonly AsyncLocal<Ambient?>Current=new();
    /// <summary>
    /// Depth of nested FreshBuildScope calls; any nonzero value blocks reuse for non-dependency
    /// builds only, because RunAsync ignores allowBuildReuse for dependency installs.
    /// </summary>
    static readonly AsyncLocal<int>FreshBuilds=new();
    /// <summary>
    /// Counts scopes that entered while the cache was open; retained copies outlive Dispose until
    /// this reaches zero.
    /// </summary>
    int _scopes;
    readonly object _sync=new();
    /// <summary>
    /// Keys are command identity followed by the input and artifact fingerprints.
    /// </summary>
    readonly Dictionary<string,BuildCommandOutcome>_successes=new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string,SemaphoreSlim>_locks=new(StringComparer.Ordinal);
    /// <summary>
    /// Retained scratch copies keyed by purpose and full root path; Borrow keeps at most 8.
    /// </summary>
    readonly Dictionary<string,WorkspaceScratchCopy>_copies=new(StringComparer.Ordinal);
    /// <summary>
    /// Limits applied to every TreeHash: files plus directories visited, and total bytes of files
    /// read.
    /// </summary>
    readonly int _maximumFiles;
    readonly long _maximumBytes;
    bool _closed;
    public bool Enabled{get;set;}=true;
    public TaskBuildReuseCache(int maximumFiles=20000,long maximumBytes=256L*1024*1024){_maximumFiles=maximumFiles;_maximumBytes=maximumBytes;}
    /// <summary>
    /// A scope entered after closing sets the ambient value to null, so work inside it runs
    /// uncached; exiting restores the previous ambient value.
    /// </summary>
    public IDisposable Enter(Action<BuildReuseFact>?report=null,Func<bool>?terminal=null)
    {
        bool entered;
        var previous=Current.Value;
        lock(_sync)
        {
            entered=!_closed;
            if(entered)_scopes++;
        }
        Current.Value=entered?new Ambient(this,report):null;
        return new Scope(()=>
        {
            Current.Value=previous;
            // The terminal callback is checked at exit, so the closing scope can close the cache
            // and then release the copies below.
            if(terminal?.Invoke()==true)Dispose();
            WorkspaceScratchCopy[]copies=[];
            lock(_sync)
            {
                if(entered)_scopes--;
                if(_closed&&_scopes==0)
                {
                    copies=[.. _copies.Values];
                    _copies.Clear();
                }
            }
            // Copies are disposed after the lock is released, so their cleanup does not hold
            // _sync.
            foreach(var copy in copies)copy.Dispose();
        });
    }
    /// <summary>
    /// Without an ambient cache the caller gets a fresh copy with Retained false, which the cache
    /// does not track.
    /// </summary>
    internal static ScratchLease BorrowScratch(string root,ScratchPurpose purpose,CancellationToken cancellationToken=default)
        =>Current.Value?.Cache.Borrow(root,purpose,cancellationToken)
            ??new(WorkspaceScratchCopy.Create(root,cancellationToken,reuseDependencies:false),false);
    ScratchLease Borrow(string root,ScratchPurpose purpose,CancellationToken cancellationToken)
    {
        lock(_sync)
        {
            // When closed, disabled or already holding 8 copies, a fresh copy is returned
            // untracked, so the dictionary never grows past 8.
            if(_closed||!Enabled||_copies.Count>=8)
                return new(WorkspaceScratchCopy.Create(root,cancellationToken,reuseDependencies:false),false);
            // For a purpose whose string form is Build and a root of ./ws, the key becomes
            // "Build:" followed by the absolute path of ws.
            var key=purpose+":"+Path.GetFullPath(root);
            if(_copies.TryGetValue(key,out var copy))
            {
                try
                {
                    // A retained copy is refreshed for reuse; if that fails with an I/O or access
                    // error it is dropped and a new copy is created below.
                    copy.Refresh(cancellationToken);
                    return new(copy,true);
                }
                catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
                {
                    copy.Dispose();
                    _copies.Remove(key);
                }
            }
            copy=WorkspaceScratchCopy.Create(root,cancellationToken,reuseDependencies:false);
            _copies[key]=copy;
            return new(copy,true);
        }
    }
    /// <summary>
    /// Without an ambient cache the command simply runs; inside any FreshBuildScope build reuse is
    /// turned off.
    /// </summary>
    public static Task<BuildCommandOutcome>ExecuteAsync(BuildCheck check,string root,Func<Task<BuildCommandOutcome>>execute,CancellationToken cancellationToken=default,bool allowBuildReuse=true)
        =>Current.Value?.Cache.RunAsync(check,root,execute,cancellationToken,allowBuildReuse&&FreshBuilds.Value==0)
            ?? execute();
    /// <summary>
    /// Scopes nest: each one adds one and restores the exact previous count on dispose.
    /// </summary>
    internal static IDisposable FreshBuildScope()
    {
        var previous=FreshBuilds.Value;
        FreshBuilds.Value=previous+1;
        return new Scope(()=>FreshBuilds.Value=previous);
    }
    sealed record Ambient(TaskBuildReuseCache Cache,Action<BuildReuseFact>?Report);
    public async Task<BuildCommandOutcome>RunAsync(BuildCheck check,string root,Func<Task<BuildCommandOutcome>>execute,CancellationToken cancellationToken=default,bool allowBuildReuse=true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool dependencies=check.InstallsDependencies;
        // Test-phase checks are never cached, non-dependency checks need CacheableBuild and
        // permitted reuse, and dependency installs need non-empty input and directory lists.
        if(_closed||!Enabled||check.Phase==RunPhase.Tests||(!dependencies&&(!check.CacheableBuild||!allowBuildReuse))||
           (dependencies&&(check.DependencyInputs==null||check.DependencyInputs.Count==0||
             check.DependencyDirectories==null||check.DependencyDirectories.Count==0)))return await execute().ConfigureAwait(false);
        string cwd=Path.GetFullPath(Path.Combine(root,check.RelativeWorkingDirectory));
        var allowed=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The working directory must be the root itself or lie below it; a root of /w rejects /w2
        // because a separator must follow the root.
        if(cwd!=allowed&&!cwd.StartsWith(allowed+Path.DirectorySeparatorChar,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))return await execute().ConfigureAwait(false);
        string command=Identity(check,root);
        var semaphore=_locks.GetOrAdd(command,_=>new SemaphoreSlim(1,1));
        // Identical checks wait on one semaphore, so a second caller sees the outcome the first
        // one recorded.
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Dependency installs hash the declared input files under the working directory, while
            // builds hash the whole workspace tree and use that hash as their artifact fingerprint
            // too.
            string? inputs=dependencies?FingerprintInputs(cwd,check.DependencyInputs!,cancellationToken):FingerprintTree(root,cancellationToken);
            string? artifacts=dependencies?FingerprintArtifacts(cwd,check.DependencyDirectories!,cancellationToken):inputs;
            cancellationToken.ThrowIfCancellationRequested();
            // A null fingerprint leaves the key null, so no lookup happens and the command runs.
            string? key=inputs!=null&&artifacts!=null ? command+inputs+artifacts : null;
            BuildCommandOutcome? cached=null;
            lock(_sync){if(!_closed&&key!=null)_successes.TryGetValue(key,out cached);}
            if(cached!=null)
            {
                string reason=dependencies?"dependenciesUnchanged":"buildInputsUnchanged";
                Current.Value?.Report?.Invoke(new(check.Label,dependencies?BuildReuseKind.DependenciesReused:BuildReuseKind.BuildReused,cached.ExecutionId));
                // The recording run's ExecutionId is kept, linking the reuse report to it.
                return cached with{Reused=true,ReuseReason=reason};
            }
            var outcome=await execute().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if(!outcome.Executed||outcome.ExitCode!=0||outcome.TimedOut)
            {
                // Any failure drops every success recorded for this identity; the identity is a
                // fixed-length hex hash, so the prefix matches only this command.
                lock(_sync)foreach(var old in _successes.Keys.Where(key=>key.StartsWith(command,StringComparison.Ordinal)).ToArray())_successes.Remove(old);
                return outcome;
            }
            if(inputs==null)return outcome;
            var after=dependencies?FingerprintInputs(cwd,check.DependencyInputs!,cancellationToken):FingerprintTree(root,cancellationToken);
            // For builds the fingerprint covers the whole workspace, so a run that writes anything
            // into it is not recorded; a later run over the resulting tree can be.
            if(after!=inputs)return outcome;
            var afterArtifacts=dependencies?FingerprintArtifacts(cwd,check.DependencyDirectories!,cancellationToken):after;
            if(afterArtifacts==null)return outcome;
            // Each recorded run gets a new id, which later reuse reports refer back to.
            outcome=outcome with{ExecutionId=Guid.NewGuid().ToString("N")};
            lock(_sync)
            {
                if(!_closed)
                {
                    // One entry is dropped when 256 are held, bounding the cache size.
                    if(_successes.Count>=256)_successes.Remove(_successes.Keys.First());
                    _successes[command+after+afterArtifacts]=outcome;
                }
            }
            Current.Value?.Report?.Invoke(new(check.Label,dependencies?BuildReuseKind.DependenciesRecorded:BuildReuseKind.BuildRecorded,outcome.ExecutionId));
            return outcome;
        }
        finally{semaphore.Release();}
    }
    /// <summary>
    /// The identity is a SHA-256 over JSON of the root, working directory, program, arguments,
    /// dependency lists and the process environment overlaid with the check's own variables.
    /// Sorting by key makes variable order irrelevant, but any environment change yields a new
    /// identity.
    /// </summary>
    static string Identity(BuildCheck check,string root)
    {
        var environment=Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry=>entry.Key.ToString()!,entry=>entry.Value?.ToString()??"",StringComparer.Ordinal);
        foreach(var pair in check.Environment??new Dictionary<string,string>())environment[pair.Key]=pair.Value;
        return Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{
            Root=Path.GetFullPath(root),check.RelativeWorkingDirectory,check.FileName,check.Arguments,DependencyInputs=check.DependencyInputs,
            DependencyDirectories=check.DependencyDirectories,
            Environment=environment.OrderBy(pair=>pair.Key,StringComparer.Ordinal).ToArray()})));
    }
    string? FingerprintInputs(string cwd,IReadOnlyList<string>paths,CancellationToken token)
    {
        // Each sorted path name is hashed before its content or a "missing" marker, so adding or
        // deleting an input changes the fingerprint.
        return Hash(hash=>{foreach(var path in paths.Order(StringComparer.Ordinal)){
            string full=SafeChild(cwd,path);hash.Text(path);
            if(File.Exists(full))hash.File(full);else hash.Text("missing");}},token);
    }
    string? FingerprintArtifacts(string cwd,IReadOnlyList<string>paths,CancellationToken token)
    {
        // Fingerprint the exact artifacts present; a label with no artifacts
        // remains executable and is never cached.
        return Hash(hash=>{foreach(var path in paths.Order(StringComparer.Ordinal)){
            string full=SafeChild(cwd,path);
            // A missing dependency directory makes Hash return null, so that outcome is not
            // cached.
            if(!Directory.Exists(full))throw new IOException("Dependencies are absent.");
            hash.Text(path);hash.Tree(full,workspaceRoot:false);}},token);
    }
    string? FingerprintTree(string root,CancellationToken token)
        =>Hash(hash=>{if(File.Exists(Path.Combine(root,".git")))throw new IOException("External worktree metadata is not covered.");
            hash.Tree(Path.GetFullPath(root),workspaceRoot:true);},token);
    /// <summary>
    /// Budget overruns, link refusals, out-of-root paths and files changed during hashing are all
    /// IOExceptions, so each of them yields null, which callers treat as uncacheable.
    /// </summary>
    string? Hash(Action<TreeHash>append,CancellationToken token)
    {
        try
        {
            using var hash=new TreeHash(_maximumFiles,_maximumBytes,token);
            append(hash);return hash.Finish();
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Concurrent package edits are observed while fingerprinting;
            // the subsequent ordinary run remains authoritative.
            return null;
        }
    }
    static string SafeChild(string root,string path)
    {
        // Unlike the working-directory check, the root itself is rejected here, because the path
        // must have a separator after the root.
        var candidate=Path.GetFullPath(Path.Combine(root,path));
        var container=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if(!candidate.StartsWith(container+Path.DirectorySeparatorChar,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))
            throw new IOException("Input outside package root.");
        return candidate;
    }
    /// <summary>
    /// If scopes are still open, their last exit disposes the retained copies instead.
    /// </summary>
    public void Dispose()
    {
        WorkspaceScratchCopy[]copies=[];
        lock(_sync){_closed=true;_successes.Clear();if(_scopes==0){copies=[.. _copies.Values];_copies.Clear();}}
        foreach(var copy in copies)copy.Dispose();
    }
    /// <summary>
    /// Unlike Dispose, this disposes the retained copies even while scopes remain open.
    /// </summary>
    internal void CompleteExecution()
    {
        WorkspaceScratchCopy[]copies;
        lock(_sync){_closed=true;_successes.Clear();copies=[.. _copies.Values];_copies.Clear();}
        foreach(var copy in copies)copy.Dispose();
    }
    /// <summary>
    /// Streams length-prefixed tokens into one SHA-256 and remembers each file read, so Finish can
    /// detect changes made during hashing.
    /// </summary>
    sealed class TreeHash:IDisposable
    {
        readonly IncrementalHash _hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        readonly List<(string Path,long Length,DateTime Modified)>_read=[];
        long _bytes;int _directories;
        public TreeHash(int maximumFiles,long maximumBytes,CancellationToken token)
        {
            _maximumFiles=maximumFiles;_maximumBytes=maximumBytes;_token=token;
        }
        public void Text(string value)
        {
            var bytes=System.Text.Encoding.UTF8.GetBytes(value);
            // The length prefix keeps "ab" followed by "c" from hashing the same as "a" followed
            // by "bc".
            _hash.AppendData(BitConverter.GetBytes(bytes.Length));_hash.AppendData(bytes);
        }
        public void File(string path)
        {
            _token.ThrowIfCancellationRequested();Text("file");
            var info=new FileInfo(path);
            var length=info.Length;
            var modified=info.LastWriteTimeUtc;
            // The bytes are counted before the file is opened, so an oversized file throws without
            // being read.
            if(_read.Count+_directories>=_maximumFiles||(_bytes+=length)>_maximumBytes)throw new IOException("Fingerprint budget.");
            // Hash the resolved link target alongside the content.
            if(info.LinkTarget!=null)Text(info.ResolveLinkTarget(true).FullName);
            using var stream=System.IO.File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            // The file's own digest is appended rather than its raw bytes.
            _hash.AppendData(SHA256.HashData(stream));
            _read.Add((path,length,modified));
        }
        public void Tree(string root,bool workspaceRoot)
        {
            _token.ThrowIfCancellationRequested();
            // Directories count against the same budget as files.
            if(++_directories+_read.Count>_maximumFiles)throw new IOException("Fingerprint budget.");
            Text("directory");
            if(new DirectoryInfo(root).LinkTarget!=null)throw new IOException("Linked directory inputs are not bounded.");
            var remaining=Math.Max(0,_maximumFiles-_directories-_read.Count);
            // Taking one entry more than the budget allows detects an overflow without enumerating
            // a huge directory; with 3 remaining, a fourth entry throws.
            var entries=Directory.EnumerateFileSystemEntries(root).Take(remaining+1).ToArray();
            if(entries.Length>remaining)throw new IOException("Fingerprint budget.");
            // Ordinal sorting makes the hash independent of filesystem enumeration order.
            foreach(var entry in entries.Order(StringComparer.Ordinal))
            {
                var name=Path.GetFileName(entry);
                // Only at the workspace root is .garneto skipped, except for its harness
                // subdirectory.
                if(workspaceRoot&&name==".garneto")
                {
                    // Only the harness directory contributes to the fingerprint.
                    var harness=Path.Combine(entry,"harness");
                    if(Directory.Exists(harness)){Text("harness");Tree(harness,false);}
                    continue;
                }
                Text(name);
                // A link to a directory passes Directory.Exists, so Tree rejects it by throwing.
                if(Directory.Exists(entry))Tree(entry,false);else File(entry);
            }
            Text("end-directory");
        }
        public string Finish()
        {
            foreach(var item in _read)
            {
                var info=new FileInfo(item.Path);
                // A change in length or write time after reading means the digest may mix old and
                // new content.
                if(!info.Exists||info.Length!=item.Length||info.LastWriteTimeUtc!=item.Modified)
                    throw new IOException("Inputs changed during hashing.");
            }
            return Convert.ToHexString(_hash.GetHashAndReset());
        }
        int _maximumFiles;long _maximumBytes;CancellationToken _token;
        public void Dispose()=>_hash.Dispose();
    }
    sealed class Scope:IDisposable
    {
        Action? _close;public Scope(Action close)=>_close=close;
        /// <summary>
        /// The exchange guarantees the close action runs at most once, even under repeated or
        /// concurrent disposal.
        /// </summary>
        public void Dispose()=>Interlocked.Exchange(ref _close,null)?.Invoke();
    }
}

public sealed record BuildReuseFact(string Check,BuildReuseKind Kind,string ExecutionId);

/// <summary>
/// Retained is true when the cache tracks the copy and disposes it itself.
/// </summary>
internal sealed record ScratchLease(WorkspaceScratchCopy Copy,bool Retained);
