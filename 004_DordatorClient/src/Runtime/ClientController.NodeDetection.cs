/*
 * Stops and tears down node-detection sessions, builds a geo-resource save scope, and clears core
 * logs. Stopping a session cancels it, waits for its run task and then cleans it up. Each snapshot
 * update holds the operation semaphore and is published only if the session is still the current
 * one. Cleanup is serialized by the session's own Cleanup semaphore.
 */
namespace Dordator.Client.Runtime;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using System.IO;
using System.Text.Json.Nodes;
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
 private async Task RunNodeDetectionAsync(Guid? runId)
 {
  // A null runId stops whatever session is current, while a given runId stops only a session with
  // that Id. An already disposed token source makes Cancel throw ObjectDisposedException, which is
  // ignored.
  NodeDetectionSession? previous=Volatile.Read(ref nodeDetectionSession);if(previous!=null&&(!runId.HasValue||previous.Id==runId.Value)){try{previous.Cancellation.Cancel();}catch(ObjectDisposedException){}await operation.WaitAsync();try{if(ReferenceEquals(nodeDetectionSession,previous))Set(Snapshot with{NodeDetection=Snapshot.NodeDetection with{Stage=L.T(L._L8O0Xx.U4AA3Switching06d1)}},false);}finally{operation.Release();}
   // Failures of the run task are dropped, but awaiting it keeps cleanup from racing the
   // still-running detection.
   try{if(previous.Run is {} task)await task;}catch(Exception){}
   // A failed cleanup is shown as CleanupRequired and rethrown, and nodeDetectionSession stays set
   // so a later call can retry.
   try{await CleanNodeDetectionAsync(previous);}catch(Exception exception){await operation.WaitAsync();try{if(ReferenceEquals(nodeDetectionSession,previous))Set(Snapshot with{NodeDetection=Snapshot.NodeDetection with{IsRunning=false,CleanupRequired=true,Stage=L.T(L._20QIDCleanupFailed7a9d),Error=exception.Message,Result=null}},false);}finally{operation.Release();}throw;}
   await operation.WaitAsync();try{if(ReferenceEquals(nodeDetectionSession,previous)){nodeDetectionSession=null;previous.Cancellation.Dispose();Set(Snapshot with{NodeDetection=Snapshot.NodeDetection with{IsRunning=false,CleanupRequired=false,Stage=L.T(L.P8MQLastResult6137),Error=null,Result=null}},false);}}finally{operation.Release();}
  }
 }
 private async Task<GeoSaveScope?> AcquireGeoSaveScopeAsync(JsonObject effective,CancellationToken ct)
 {
  // Without a geo store, the returned scope holds only nulls and a no-op callback.
  string path=Path.Combine(directory,"data","geoip.dat");if(!HasGeoStore())return new(null,null,null,()=>{});GeoResourceStore store=GeoStore;GeoResourceSnapshot first=await store.ReadAsync(ct);GeoResourceStore.HeldFile? held=null;GeoResourceLease? lease=null;
  // The revision is read again after opening the file, and a change between the two reads aborts
  // the call. On any failure the catch disposes the lease and the held file.
  try{try{held=GeoResourceStore.HeldFile.Open(path);}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}if((await store.ReadAsync(ct)).Revision!=first.Revision)throw new InvalidOperationException(L.T(L.UUHF1DTheLocalResourcesChangedDuring2336));lease=await store.AcquireAsync(first.Revision,ConfigurationSemanticValidation.RequiredGeoData(effective).Contains(GeoResourceTransfer.Database.FileName),null,ct,effective[ConfigurationPaths.GeoUpdateDefaultSchemaKey]?.GetValue<bool>()??false,GeoResourceSources.Resolve(effective,Snapshot.Settings.GeoUrls));GeoSaveScope scope=new(held==null?null:store,held,lease,()=>{});scope.Validate();return scope;}
  catch{lease?.Dispose();held?.Dispose();throw;}
 }
 private async Task CleanNodeDetectionAsync(NodeDetectionSession session){
  CancellationToken stopToken=CancellationToken.None;
  await session.Cleanup.WaitAsync();
  try
  {
   // Once Cleaned is set, repeat or concurrent calls do nothing.
   if(session.Cleaned)return;
   await nodeDetectionRunner.StopAsync(stopToken);
   await session.Core.StopAsync(stopToken);
   await session.Core.DisposeAsync();
   string directory=Path.Combine(this.directory,"nodetest",session.Id.ToString("D"));
   if(Directory.Exists(directory))
   {
    // Walks from the session directory up to the root and refuses to delete if any level is a
    // reparse point.
    for(DirectoryInfo? current=new(directory);current!=null;current=current.Parent)if((current.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException(L.T(L.IHJEReparsePointsAreNotSupportedIn77a6));
    // The delete is non-recursive, so it throws if the directory still has contents.
    Directory.Delete(directory,false);
   }
   // Cleaned is set only after every step succeeds, so a failed cleanup can be retried.
   session.Cleaned=true;
   session.GeoPlan?.Dispose();
   session.GeoPlan=null;
  }
  finally{session.Cleanup.Release();}
 }
 private async Task ClearCoreLogsAsync(CancellationToken ct)
 {
  bool logsAvailable=true;
  try{await service.SendAsync(new ServiceRequest(ServiceAction.ClearLogs,null,null,null,null,null,null,null,null,null,false,Snapshot.AutomationAccountIdentity,null,null,null,false),ct);}
  catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
  catch(Exception){if(Snapshot.CoreLogs.Count>0)throw new InvalidOperationException("");logsAvailable=false;}
  try{await diagnostics.ClearAsync(ct);}
  catch(OperationCanceledException){throw;}
  catch(Exception){throw new InvalidOperationException("");}
  configurationWarnings=Array.Empty<string>();
  requestRoutes.Journal.Clear();
  Set(Snapshot with{RequestRouteLines=Array.Empty<string>(),CoreLogs=Array.Empty<CoreLogEntry>(),CoreLogsAvailable=logsAvailable},false);
 }
}
