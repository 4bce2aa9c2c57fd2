/*
 * Decides which versioned package directories under the packages root may be deleted, and deletes
 * one only after a full scan finds nothing unexpected inside it. CleanupInstalled gathers the
 * directories still in use and passes them to Collect. These are the service runtime, the current
 * process, an optional rollback target, the pending update job and the running known executables.
 * Collect orders the owned packages newest first, keeps the protected ones plus a retention count,
 * and hands the rest to RemoveUnreferenced. That method builds an allowlist, refuses on any
 * surprise, checks manifest hashes while holding the files open, and then deletes bottom-up.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galnolio.Platform;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

/// <summary>
/// Counts from Collect: packages deleted, packages kept by reference or retention, and packages
/// that RemoveUnreferenced declined to delete.
/// </summary>
public sealed record PackageCleanupResult(int Removed, int Retained, int Skipped);

/// <summary>Owns package-directory retention policy and exact cleanup.</summary>
public static partial class PackageRetention {
  /// <summary>Exact immediate child of the packages root with a versioned package name.</summary>
  public static bool IsOwnedPackage(string root, string package) {
    // A matching name is "2.4.0-0123456789ABCDEF"; a nested directory fails because its parent is
    // not the root.
    var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(package));
    return Directory.GetParent(full)?.FullName.Equals(
             Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase) == true &&
           Regex.IsMatch(Path.GetFileName(full), @"^\d+\.\d+\.\d+-[A-F0-9]{16}$");
  }
  public static string[] OwnedPackages(string root) {
    // A missing root yields an empty list rather than an error.
    ServiceLayout.RejectReparsePoints(root);return Directory.Exists(root)?
      Directory.EnumerateDirectories(root).Where(path=>IsOwnedPackage(root,path)).ToArray():[];}

  /// <summary>Deletes one unreferenced owned tree only from an exact closed scan.</summary>
  public static bool RemoveUnreferenced(string root,string package) {
    if(!IsOwnedPackage(root,package))
      throw new IOException("정리할 패키지가 지정된 설치 폴더 밖입니다.");
    ServiceLayout.RejectReparsePoints(root);ServiceLayout.RejectReparsePoints(package);
    // A package that is already gone counts as removed.
    if(!Directory.Exists(package))return true;
    var allowed=ServiceLayout.PackageFiles.Concat(ServiceLayout.LegacyPackageFiles)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    var manifestPath=Path.Combine(package,"package-manifest.json");
    ServiceLayout.RejectReparsePoints(manifestPath);
    if(File.Exists(manifestPath)){
      // An oversized or unparsable manifest, more than 4096 entries, an unsafe name or a
      // non-64-hex hash makes the package skipped instead of deleted. Manifest names outside the
      // known lists are allowed only under "dotnet/".
      if(new FileInfo(manifestPath).Length>1024*1024)return false;
      Dictionary<string,string>? manifest;
      try{manifest=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(manifestPath));}
      catch(JsonException){return false;}
      if(manifest is null||manifest.Count>4096)return false;
      foreach(var (name,hash) in manifest){
        if(!RuntimePayload.IsSafeRelativeName(name)||!Regex.IsMatch(hash??"","^[A-Fa-f0-9]{64}$")||
            !allowed.Contains(name)&&!name.StartsWith("dotnet/",StringComparison.Ordinal))return false;
        allowed.Add(name);hashes.Add(name,hash!);
      }
    }
    allowed.Add("package-manifest.json");
    var files=allowed.Select(name=>Path.GetFullPath(Path.Combine(package,name))).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Each ancestor of an allowed file below the package is allowed, so "dotnet/shared/x.dll"
    // admits "dotnet/shared" and "dotnet".
    foreach(var file in files){for(var parent=Directory.GetParent(file);parent!=null&&
          !parent.FullName.Equals(package,StringComparison.OrdinalIgnoreCase);parent=parent.Parent)
        directories.Add(parent.FullName);}
    var (allowedFiles,allowedDirectories)=RuntimePayload.CleanupPlan(package);
    files.UnionWith(allowedFiles);directories.UnionWith(allowedDirectories);
    var deleteFiles=new List<string>();var keptDirectories=new List<string>();var scan=new Stack<string>();
    scan.Push(package);
    // Nothing is deleted during the scan. Any entry outside the plan, or more than 10000 entries,
    // returns false and leaves the tree untouched.
    while(scan.TryPop(out var current)){
      ServiceLayout.RejectReparsePoints(current);
      foreach(var entry in Directory.EnumerateFileSystemEntries(current)){
        ServiceLayout.RejectReparsePoints(entry);
        if(Directory.Exists(entry)){if(!directories.Contains(entry))return false;keptDirectories.Add(entry);scan.Push(entry);}
        else{if(!files.Contains(entry))return false;deleteFiles.Add(entry);}
        if(deleteFiles.Count+keptDirectories.Count>10000)return false;
      }
    }
    var locks=new List<FileStream>();
    try{
      foreach(var file in deleteFiles){
        // The handles stay open until every delete has run. FileShare.Delete keeps writers out
        // during hashing while File.Delete still succeeds.
        var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Delete);locks.Add(stream);
        var relative=Path.GetRelativePath(package,file).Replace('\\','/');
        // Only manifest-listed files are hashed, and one mismatch aborts before any file is
        // deleted.
        if(hashes.TryGetValue(relative,out var expected)&&
             !Convert.ToHexString(SHA256.HashData(stream)).Equals(expected,StringComparison.OrdinalIgnoreCase))
          return false;
      }
      foreach(var file in deleteFiles){ServiceLayout.RejectReparsePoints(file);File.Delete(file);}
    }finally{foreach(var stream in locks)stream.Dispose();}
    // Longest paths come first, so children go before parents. A directory that is not empty is
    // left, and the final check then returns false.
    foreach(var directory in keptDirectories.OrderByDescending(path=>path.Length)){
      ServiceLayout.RejectReparsePoints(directory);
      if(!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory);
    }
    ServiceLayout.RejectReparsePoints(package);if(Directory.EnumerateFileSystemEntries(package).Any())return false;
    Directory.Delete(package);return true;
  }

  /// <summary>Removes owned packages nothing keeps, except the newest <paramref name="retain"/> of them.</summary>
  public static PackageCleanupResult Collect(string root,IEnumerable<string?> keep,int retain) {
    static string Normal(string path)=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    var kept=keep.OfType<string>().Select(Normal).ToHashSet(StringComparer.OrdinalIgnoreCase);
    int removed=0,retained=0,skipped=0;
    // Orders by the version prefix of the name, newest first, with creation time breaking ties.
    foreach(var package in OwnedPackages(root).OrderByDescending(path=>Version.Parse(Path.GetFileName(path).Split('-')[0]))
        .ThenByDescending(Directory.GetCreationTimeUtc)){
      // retain is decremented only for packages that are not kept. With retain 1 and packages
      // 3.0.0, 2.0.0 (kept) and 1.0.0, the first two are retained and only 1.0.0 goes to
      // RemoveUnreferenced.
      if(kept.Contains(Normal(package))||retain-->0)retained++;
      else if(RemoveUnreferenced(root,package))removed++;
      else skipped++;
    }
    return new(removed,retained,skipped);
  }

  internal static void CleanupInstalled(string? rollback=null) {
    // The exception filter below silently ends the cleanup, so it stays best-effort.
    try{
      var service=ServiceControl.Query();ServiceControl.RequireOwnService(service);
      var keep=new List<string?>{Path.GetDirectoryName(ServiceLayout.RuntimeFromCommand(service.BinaryPath)),AppContext.BaseDirectory};
      if(rollback is not null)keep.Add(rollback);
      var job=JsonJournal.Read<UpdateJob>(Path.Combine(ServiceLayout.DataRoot,"auto-update-job.json"));
      if(job is not null){
        // If the job's paths fail the trusted-path check, cleanup stops entirely and nothing is
        // deleted.
        if(!ServiceLayout.IsTrustedRuntimePath(job.PreviousRuntime)||
           !ServiceLayout.IsTrustedRuntimePath(Path.Combine(job.Package,"Bralazo.Runtime.exe")))return;
        keep.Add(job.Package);keep.Add(Path.GetDirectoryName(job.PreviousRuntime));}
      foreach(var name in new[]{"Galnolio.Console","Bralazo.Runtime","Bralazo.Notice"}){foreach(var process in Process.GetProcessesByName(name)){using(process){
        // A process whose main module path is unavailable also ends the cleanup with nothing
        // deleted; using disposes each process.
        var path=process.MainModule?.FileName;if(path is null)return;keep.Add(Path.GetDirectoryName(path));}}}
      // Keeps one unreferenced package in addition to those in use.
      Collect(ServiceLayout.PackagesRoot,keep,1);
    }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
        System.Text.Json.JsonException or ArgumentException or System.ComponentModel.Win32Exception or InvalidOperationException){}
  }
}
