/*
 * Enumerations naming diagnostic categories: capture frame quality, pipeline stages, text
 * extraction kinds, native operations, editor, browser and overlay states, local check targets and
 * errors, and window frame methods.
 */
using System.Collections.Concurrent;

namespace QuaveRel.Core;

public enum CaptureFrameQuality{Invalid,Content,Degraded}
public enum DiagnosticStage{Discovery,SourceSelection,ModelLoad,AudioQuery,Accessibility,CaptureOpen,CaptureFrame,Ocr,Reconnect,CapabilityProbe}
public enum ExtractionKind{Accessibility,Ocr}
/// <summary>
/// None is the first member, so a default value of this enum is None.
/// </summary>
public enum NativeOperation{None,CaptureItemFactory,CaptureItemCreate,CaptureItemProjection,CaptureDeviceCreate,CaptureDeviceProjection,CaptureFramePoolCreate,CaptureSessionCreate,CaptureSessionStart,CaptureFrameRead,CaptureFrameCopy,CaptureBufferAccess,CaptureFrameResize,AudioEnumerateDevices,AudioEnumerateSessions,VisibleWindowProbe,VisibleWindowRead}
public enum EditorStage{Waiting,Initializing,Navigating,Ready,InitializationFailed,NavigationFailed,ProcessFailed}
public enum LocalCheckTarget{EditorHtml,EditorScript,EditorStyle,OverlayScript,State}
/// <summary>
/// None is likewise the zero and default value here.
/// </summary>
public enum LocalCheckError{None,HttpFailure,InvalidContent,Transport,Timeout}
public enum WindowFrameMethod{None,WgcWindow,VisibleWindow,IsolatedWindow}
