/*
 * Decodes and checks signed updater release records and the executables they describe. Verify
 * decodes an envelope, passes its payload through VerifyPayload with the key, decodes an
 * UpdaterRelease, runs Validate and matches the channel. CheckHistory then compares the result
 * with the previously accepted record. UpdaterTrust adds the build's trust policy on top of this:
 * it restricts manifest binding and Helper use, and decides whether an executable needs a Windows
 * Authenticode signature, which WindowsAuthenticode checks through WinVerifyTrust. CheckExecutable
 * compares size and SHA-256 before it reads PE headers, so a file is parsed only once its bytes
 * match the record.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace DayZUpdater.Core;

public sealed record UpdaterRelease(string Product,string Version,string MinimumSupportedVersion,bool Mandatory,string Architecture,string FileName,long Size,string Sha256,string DownloadPath,string ReleaseNotes,long PublicationGeneration,UpdaterFile? Helper=null,string Channel="stable",string? Purpose=null,string? ArtifactId=null){
 /// <summary>
 /// Builds the main executable's file record from the top-level fields, so ValidateFile checks it
 /// the same way it checks the Helper.
 /// </summary>
 [JsonIgnore] public UpdaterFile Updater=>new(FileName,Size,Sha256,DownloadPath);
 [JsonIgnore] public string ReleaseDirectory=>NumericVersion(Version).ToString(4);
 [JsonIgnore] public string ReleasePath=>ChannelPath(Channel)+"/releases/"+ReleaseDirectory;
 public const string ProductId="ElveRia DayZ Updater",Executable="Updater.exe",HelperExecutable="UpdaterHelper.exe";
 public static bool IsChannel(string channel)=>channel is "test" or "beta" or "stable";
 public static string ChannelPath(string channel)=>channel switch{"stable"=>"updater","test" or "beta"=>"updater/channels/"+channel,_=>throw new InvalidDataException("Unknown updater channel.")};
 public static Version NumericVersion(string? text)=>text!=null&&System.Version.TryParse(text,out var v)&&text.Split('.').All(p=>p.Length>0&&p.All(char.IsAsciiDigit))?new System.Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision)):throw new InvalidDataException("Invalid numeric updater version.");
 /// <summary>
 /// Channel is checked after Validate, so a record for an unknown channel fails validation before
 /// it can be reported as belonging to another channel.
 /// </summary>
 public static UpdaterRelease Verify(byte[] envelope,byte[] key,string expectedChannel="stable"){var release=Format.Read<UpdaterRelease>(Format.Read<SignedIndex>(envelope).VerifyPayload(key));release.Validate();if(release.Channel!=expectedChannel)throw new InvalidDataException("Updater publication belongs to a different channel.");return release;}
 /// <summary>
 /// MinimumSupportedVersion may equal Version but not exceed it; release notes are capped at 16384
 /// characters.
 /// </summary>
 public void Validate(){if(Product!=ProductId||Architecture!="win-x64"||PublicationGeneration<=0||!IsChannel(Channel)||NumericVersion(MinimumSupportedVersion)>NumericVersion(Version)||ReleaseNotes==null||ReleaseNotes.Length>16384)throw new InvalidDataException("Invalid updater product, version, architecture or generation.");ValidateFile(Updater,Executable);if(Helper!=null)ValidateFile(Helper,HelperExecutable);}
 private void ValidateFile(UpdaterFile file,string name){if(file.FileName!=name||file.Size<=0||file.Size>512L*1024*1024||file.Sha256==null||!Format.Sha256().IsMatch(file.Sha256)||file.DownloadPath!=ReleasePath+"/"+name)throw new InvalidDataException("Invalid updater file metadata.");}
 public bool IsNewer(string? current)=>NumericVersion(Version)>NumericVersion(current);
 /// <summary>
 /// An update is required only when it is newer and is either marked mandatory or the current
 /// version is below the minimum. For example, current 1.0 with minimum 1.2 and release 1.5 is
 /// required.
 /// </summary>
 public bool IsRequired(string? current)=>IsNewer(current)&&(Mandatory||NumericVersion(current)<NumericVersion(MinimumSupportedVersion));
 /// <summary>
 /// Generation and version may not go backwards, and a repeated generation must carry
 /// byte-identical envelopes. For example, previous generation 5 and next generation 5 with
 /// different bytes throws, and so does generation 6 with version 1.2 after 1.3.
 /// </summary>
 public static void CheckHistory(UpdaterRelease next,byte[] nextBytes,UpdaterRelease? previous,byte[]? previousBytes){if(previous==null)return;if(next.Channel!=previous.Channel||next.PublicationGeneration<previous.PublicationGeneration||NumericVersion(next.Version)<NumericVersion(previous.Version)||(next.PublicationGeneration==previous.PublicationGeneration&&!nextBytes.AsSpan().SequenceEqual(previousBytes)))throw new InvalidDataException("Stale, conflicting or downgraded updater publication.");}
 public static string HashFile(string path){using var file=File.OpenRead(path);return Convert.ToHexStringLower(SHA256.HashData(file));}
 /// <summary>
 /// Hashing reads the stream to its end, so Position is reset before PEReader parses it. LeaveOpen
 /// leaves disposal to the outer using. The header checks accept only a PE32+ AMD64 image with an
 /// entry point and without the DLL flag.
 /// </summary>
 public static void CheckExecutable(string path,UpdaterFile file,bool requireAuthenticode,bool requireCertificate=false){using var stream=File.OpenRead(path);if(stream.Length!=file.Size||Convert.ToHexStringLower(SHA256.HashData(stream))!=file.Sha256)throw new InvalidDataException("Invalid size or SHA-256: "+file.FileName+".");stream.Position=0;using var pe=new PEReader(stream,PEStreamOptions.LeaveOpen);var head=pe.PEHeaders.PEHeader;if(head==null||head.Magic!=PEMagic.PE32Plus||pe.PEHeaders.CoffHeader.Machine!=Machine.Amd64||pe.PEHeaders.PEHeader!.AddressOfEntryPoint==0||(pe.PEHeaders.CoffHeader.Characteristics&Characteristics.Dll)!=0)throw new InvalidDataException("Invalid Windows x64 executable: "+file.FileName+".");if(requireCertificate&&pe.PEHeaders.PEHeader.CertificateTableDirectory.Size<=0)throw new InvalidDataException("Executable has no Authenticode certificate table: "+file.FileName+".");if(requireAuthenticode)WindowsAuthenticode.Verify(path);}
}

/// <summary>
/// Explicit byte values fix each member's stored number, so adding or reordering members does not
/// change existing values.
/// </summary>
public enum CompressionType:byte{None=0,Zstd=1,Brotli=2}
public enum FileType:byte{Binary=0,Gguf=1,SafeTensors=2,Pth=3,Json=4,Text=5}
public enum PatchAlgorithm:byte{BsDiff4=0,Xdelta3=1,Zstd=2}
public enum MirrorStatus{Checking,Online,Offline,OutOfSync,Error,Disabled,Unreachable,MetadataFailed,IndexFailed,Unknown,Degraded}

public enum UpdaterMode{Interface,Update,Install,Check,Verify,Repair,SelfUpdate,Estimate}

public enum UpdaterTrustPolicy{Ed25519Required,Ed25519AndAuthenticodeRequired}
public static class UpdaterTrust
{
 /// <summary>Follows the distribution policy embedded in the binary.</summary>
 public static UpdaterTrustPolicy FromBuild(Assembly assembly)=>assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Any(a=>a.Key=="UpdaterTrustPolicy" && a.Value=="Ed25519Required")?UpdaterTrustPolicy.Ed25519Required:UpdaterTrustPolicy.Ed25519AndAuthenticodeRequired;

 public const string ManifestPurpose="elveria-updater-executable";
 public static UpdaterRelease VerifyRelease(byte[] envelope,byte[] key,string channel,UpdaterTrustPolicy policy)
 {
  var release=UpdaterRelease.Verify(envelope,key,channel);
  // A manifest without purpose and artifact binding is accepted only under the Authenticode policy.
  if((release.Purpose!=null||release.ArtifactId!=null||policy!=UpdaterTrustPolicy.Ed25519AndAuthenticodeRequired)&&(release.Purpose!=ManifestPurpose || release.ArtifactId!="sha256:"+release.Sha256))
   throw new InvalidDataException("Updater manifest purpose or artifact binding is invalid.");
  if(policy==UpdaterTrustPolicy.Ed25519Required&&release.Helper!=null)
   throw new InvalidDataException("This policy requires the Helper embedded in the updater.");
  return release;
 }

 public static void VerifyExecutable(string path,UpdaterFile file,UpdaterTrustPolicy policy)
 {
  // Keep one immutable grant for metadata and Authenticode evaluation.
  using var grant=File.OpenRead(path);
  // Authenticode is skipped here because VerifyPlatformSignature decides it from the policy next.
  UpdaterRelease.CheckExecutable(path,file,false);
  VerifyPlatformSignature(path,policy);
 }

 internal static void VerifyPlatformSignature(string path,UpdaterTrustPolicy policy)
 {
  using var stream=File.OpenRead(path);
  using var pe=new PEReader(stream);
  var table=(pe.PEHeaders.PEHeader??throw new InvalidDataException("Missing executable header.")).CertificateTableDirectory;
  // Under the Ed25519-only policy, an image with no certificate table at all needs no signature.
  // An image that has a table is still checked under either policy.
  if(policy==UpdaterTrustPolicy.Ed25519Required&&table.Size==0&&table.RelativeVirtualAddress==0)return;
  // The certificate directory address is a file offset, so it is bounds-checked against the file
  // length. Anything shorter than 8 bytes cannot hold a certificate entry header.
  if(table.Size<8||table.RelativeVirtualAddress<=0||(long)table.RelativeVirtualAddress+table.Size>stream.Length)
   throw new InvalidDataException("Invalid Authenticode certificate table.");
  WindowsAuthenticode.Verify(path);
 }
}

public static class WindowsAuthenticode
{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
 private struct FileInfo
 {
  public uint Size;
  [MarshalAs(UnmanagedType.LPWStr)] public string Path;
  public nint Handle;
  public nint KnownSubject;
 }

 /// <summary>
 /// Field order must match the native trust-data structure; Size tells the API which layout it was
 /// given.
 /// </summary>
 private struct TrustData
 {
  public uint Size;
  public nint PolicyCallback;
  public nint SipClient;
  public uint UiChoice;
  public uint RevocationChecks;
  public uint UnionChoice;
  public nint File;
  public uint StateAction;
  public nint StateData;
  public nint Url;
  public uint ProviderFlags;
  public uint UiContext;
  public nint SignatureSettings;
 }

 [DllImport("wintrust.dll",ExactSpelling=true)]
 private static extern int WinVerifyTrust(nint window,ref Guid action,ref TrustData data);

 public static void Verify(string path)
 {
  var status=GetStatus(path);
  // The status is formatted as eight hex digits.
  if(status!=0)throw new InvalidDataException($"Подпись Authenticode не подтверждена (0x{status:X8}).");
 }

 internal static int GetStatus(string path)
 {
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Authenticode requires Windows.");
  var info=new FileInfo{Size=(uint)Marshal.SizeOf<FileInfo>(),Path=path};
  // Memory from AllocHGlobal is uninitialized, so StructureToPtr must not try to free old
  // contents, hence false.
  var infoPtr=Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
  try
  {
   Marshal.StructureToPtr(info,infoPtr,false);
   const uint revocation=1,trustAction=1,noUi=2;
   // No Windows prompt is shown; any non-zero trust status counts as an invalid signature.
   var data=new TrustData{Size=(uint)Marshal.SizeOf<TrustData>(),UiChoice=noUi,RevocationChecks=revocation,UnionChoice=1,File=infoPtr,
    ProviderFlags=0x00000080+0x00001000+0x00002000,StateAction=trustAction};
   var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
   // The close call in finally runs even if verification throws, releasing the state that the open
   // action allocated.
   try{return WinVerifyTrust(-1,ref action,ref data);}
   finally{data.StateAction=0x00000002/*WTD_STATEACTION_CLOSE*/;WinVerifyTrust(-1,ref action,ref data);}
  }
  finally{Marshal.DestroyStructure<FileInfo>(infoPtr);Marshal.FreeHGlobal(infoPtr);}
 }
}
