/*
 * Tracks the editor's lifecycle stage, failure codes and request counters behind one lock, so any
 * thread can report into it. Stage methods overwrite the stage and reset only that phase's fields,
 * while counters only grow. Snapshot copies everything under the lock, and CheckSummary reads that
 * copy to pick one of three messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRel.Core;

public sealed record EditorDiagnosticSnapshot(
    EditorStage Stage,
    int? NavigationError,
    int? NavigationHttpStatus,
    string? InitializationHResult,
    int? ProcessFailure,
    long DocumentRequests,
    long AssetRequests,
    long BlockedRequests,
    long FallbackLaunches,
    IReadOnlyList<LocalCheckResult> LocalChecks)
{
    public static readonly EditorDiagnosticSnapshot Empty = new(EditorStage.Waiting, null, null, null, null, 0, 0, 0, 0, []);
}

public sealed class EditorDiagnostics
{
    private readonly object sync = new();
    private EditorStage stage;
    private int? navigationError, httpStatus, processFailure;
    private string? hresult;
    private long documents, assets, blocked, fallbacks;
    private LocalCheckResult[] checks = [];
    public void Initializing(){lock(sync){stage=EditorStage.Initializing;hresult=null;}}
    public void Navigating(){lock(sync){stage=EditorStage.Navigating;navigationError=httpStatus=null;}}
    /// <summary>
    /// Success clears the error code, and the HTTP status is kept either way but clamped, so 704 is
    /// stored as 599 and -1 as 0.
    /// </summary>
    public void Navigation(bool success,int error,int status){lock(sync){stage=success?EditorStage.Ready:EditorStage.NavigationFailed;navigationError=success?null:error;httpStatus=Math.Clamp(status,0,599);}}
    /// <summary>
    /// Formats as eight uppercase hex digits, so 5 becomes 0x00000005.
    /// </summary>
    public void InitializationFailed(int value){lock(sync){stage=EditorStage.InitializationFailed;hresult="0x"+value.ToString("X8");}}
    public void ProcessFailed(int value){lock(sync){stage=EditorStage.ProcessFailed;processFailure=value;}}
    public void DocumentRequested(){lock(sync)documents++;}
    public void AssetRequested(){lock(sync)assets++;}
    public void Blocked(){lock(sync)blocked++;}
    public void FallbackLaunched(){lock(sync)fallbacks++;}
    /// <summary>
    /// Keeps at most the first five results, replacing any earlier ones.
    /// </summary>
    public void Checked(IEnumerable<LocalCheckResult> value){lock(sync)checks=value.Take(5).ToArray();}
    /// <summary>
    /// The checks array is copied, so callers never hold the live array.
    /// </summary>
    public EditorDiagnosticSnapshot Snapshot(){lock(sync)return new(stage,navigationError,httpStatus,hresult,processFailure,documents,assets,blocked,fallbacks,checks.ToArray());}
    /// <summary>
    /// The empty case is tested first because All returns true for an empty list.
    /// </summary>
    public string CheckSummary(){var snapshot=Snapshot();return snapshot.LocalChecks.Count==0?"本机网页自检尚无结果。":snapshot.LocalChecks.All(x=>x.Error==LocalCheckError.None)?"本机网页与接口自检通过。":"本机网页自检未通过，请导出诊断查看具体阶段。";
    }
}

public sealed record WindowDiscoveryDiagnostic(long Calls,int Enumerated,int Visible,int ProcessFailures,int Matched,bool NativeSuccess,int NativeError)
{
    public static readonly WindowDiscoveryDiagnostic Empty = new(0, 0, 0, 0, 0, false, 0);
}
public sealed record CaptureWindowTraits(
    bool Valid,bool TopLevel,bool ToolWindow,bool Child,bool Cloaked,bool AffinityKnown,uint Affinity,bool Occluded);
