/*
 * Sets up an isolated run area for one app instance: a scratch copy of a source tree, a loopback
 * TCP port held open by a started listener, and data and runtime folders under a random directory
 * inside that copy. Create checks its inputs, makes the copy and reserves the port. If a runtime
 * directory is given, Create also copies it into RuntimeRoot within file-count and byte limits. If
 * any step fails, the listener is stopped and the copy disposed. AppRuntimeCandidate reads between
 * one and 32 listed files and records each file's size and SHA-256 hex digest.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace GarneTo.Api.Core.Agent.Verification;

// An instance receives an independent source copy, loopback port, and platform-owned data/runtime directories.
public sealed class AppInstanceWorkspace : IDisposable
{
 private readonly WorkspaceScratchCopy copy;
 /// <summary>
 /// The listener keeps the port bound; ReleasePort swaps it to null atomically, so Stop runs at
 /// most once even with concurrent callers.
 /// </summary>
 private TcpListener? reservation;
 /// <summary>
 /// Set to 1 by the first Dispose; later calls see it and return at once.
 /// </summary>
 private int disposed;

 private AppInstanceWorkspace(WorkspaceScratchCopy copy, TcpListener reservation, string storage, string sourceRoot)
 {
  this.copy = copy; this.reservation = reservation; SourceRoot = Path.GetFullPath(sourceRoot);
  // The port is the one the system picked, because Create binds port 0.
  Port = ((IPEndPoint)reservation.LocalEndpoint).Port;
  DataRoot = Path.Combine(storage, "data");
  RuntimeRoot = Path.Combine(storage, "runtime");
  Directory.CreateDirectory(DataRoot); Directory.CreateDirectory(RuntimeRoot);
 }

 public string WorkspaceRoot => copy.Root;
 public string SourceRoot { get; }
 public string DataRoot { get; }
 public string RuntimeRoot { get; }
 public int Port { get; }
 public string BaseUrl => "http://127.0.0.1:" + Port;

 /// <summary>
 /// The default byte cap 512L &lt;&lt; 20 equals 536,870,912 bytes (512 MiB).
 /// </summary>
 public static AppInstanceWorkspace Create(string sourceRoot, string? runtimeDirectory = null, CancellationToken token = default, long maximumRuntimeBytes = 512L << 20, int maximumRuntimeFiles = 5000)
 {
  token.ThrowIfCancellationRequested();
  if (!Directory.Exists(sourceRoot)) throw new DirectoryNotFoundException();
  if (maximumRuntimeBytes < 1 || maximumRuntimeFiles < 1) throw new ArgumentOutOfRangeException(nameof(maximumRuntimeBytes));
  string? runtime = null;
  if (runtimeDirectory is not null && (!PromotionSnapshot.SafeTarget(sourceRoot, runtimeDirectory, out runtime) || !Directory.Exists(runtime))) throw new IOException("Instance binary directory must exist inside the selected workspace without links.");
  WorkspaceScratchCopy? scratch = null; TcpListener? listener = null;
  try
  {
   scratch = WorkspaceScratchCopy.Create(sourceRoot, token, includeDependencyDirectories: true, includeBuildOutputs: runtime is null);
   // Binding port 0 with exclusive use reserves a free loopback port until ReleasePort or Dispose
   // stops this listener.
   listener = new(IPAddress.Loopback, 0) { ExclusiveAddressUse = true }; listener.Start();
   // Each instance gets its own folder under .garneto/instances, named by a 32-hex-digit GUID, so
   // its data and runtime folders stay separate.
   var instance = new AppInstanceWorkspace(scratch, listener, Path.Combine(scratch.Root, ".garneto", "instances", Guid.NewGuid().ToString("N")), sourceRoot);
   if (runtime is not null) SnapshotRuntime(runtime, instance.RuntimeRoot, token, maximumRuntimeBytes, maximumRuntimeFiles);
   return instance;
  }
  catch { listener?.Stop(); scratch?.Dispose(); throw; }
 }

 private static void SnapshotRuntime(string source, string target, CancellationToken token, long maximumBytes, int maximumFiles)
 {
  // Walks the tree depth-first with an explicit stack; the file and byte totals add up over the
  // whole tree, not per folder.
  var pending = new Stack<string>(); pending.Push(source); long bytes = 0; int files = 0;
  while (pending.TryPop(out var directory))
  {
   token.ThrowIfCancellationRequested();
   // Popped folders, including the source root, are checked, so a linked folder anywhere in the
   // tree stops the copy.
   if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked runtime directory is not an independent snapshot.");
   foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
   {
    token.ThrowIfCancellationRequested();
    var attributes = File.GetAttributes(entry);
    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked runtime file is not an independent snapshot.");
    if ((attributes & FileAttributes.Directory) != 0) { pending.Push(entry); continue; }
    // The count is checked before the size, so with 5000 as the limit the 5001st file throws.
    // checked turns a byte-total overflow into OverflowException. Files copied before the throw
    // stay in the target.
    if (++files > maximumFiles || checked(bytes += new FileInfo(entry).Length) > maximumBytes) throw new InvalidDataException("Instance runtime snapshot limit exceeded.");
    var relative = Path.GetRelativePath(source, entry);
    if (!PromotionSnapshot.SafeTarget(target, relative, out var destination)) throw new IOException("Runtime destination escapes owned snapshot.");
    // Overwrite is false, so a destination file that already exists throws IOException.
    Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(entry, destination, false);
   }
  }
 }

 public void ReleasePort()
 {
  var old = Interlocked.Exchange(ref reservation, null); old?.Stop();
 }

 public void Dispose()
 {
  if (Interlocked.Exchange(ref disposed, 1) != 0) return;
  ReleasePort(); copy.Dispose();
 }
}

// An immutable, host-created inventory of runtime files with their sizes and SHA-256 hashes.
public sealed record AppRuntimeFile(string RelativePath, long Bytes, string Sha256);

public sealed record AppRuntimeCandidate(string Directory, IReadOnlyList<AppRuntimeFile> Files)
{
 public bool HostVerified => true;
 public string CopyState => "createdAfterProposalBeforeExecution";

 public static AppRuntimeCandidate Inspect(string root, string directory, IReadOnlyList<string> entries)
 {
  // The entry list must have 1 to 32 items.
  if (!PromotionSnapshot.SafeTarget(root, directory, out var full) || !System.IO.Directory.Exists(full) || entries.Count is < 1 or > 32) throw new InvalidDataException("Runtime inventory unavailable.");
  var files = new List<AppRuntimeFile>(); long bytes = 0;
  foreach (var entry in entries)
  {
   if (!PromotionSnapshot.SafeTarget(full, entry, out var file) || !File.Exists(file)) throw new InvalidDataException("Runtime entry unavailable.");
   using var stream = File.OpenRead(file);
   bytes = checked(bytes + stream.Length);
   // The limit applies to the running total of all entries, not to each file.
   if (bytes > (512L << 20)) throw new InvalidDataException("Runtime inventory limit exceeded.");
   files.Add(new(entry, stream.Length, Convert.ToHexString(SHA256.HashData(stream))));
  }
  // Only the directory's backslashes become forward slashes; entry paths are stored as given.
  return new(directory.Replace('\\', '/'), files);
 }
}
