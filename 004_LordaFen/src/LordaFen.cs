/*
 * Decides whether a single-threaded-apartment thread with Windows Forms visual styles can run, and
 * also holds a log record type and two MVVM view models. ProbeStaSupport first reads a cached
 * answer from AppDomain data. Otherwise it runs a worker on a dedicated STA thread through
 * RunOnStaThread, which blocks until the worker ends and rethrows the worker's exception on the
 * caller. It then stores a newly found answer so later calls skip the thread. FlagState carries
 * the answer across threads and ThreadRunState carries the failure. The view models expose
 * RelayCommands, and the annotation one offers fixed choice lists with defaults whose setters
 * raise change notifications for bindings.
 */
using DrareriaInterface.Cdr;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
internal static partial class StaThreadRunner
{
/// <summary>
/// Returns true for both values of throwOnFailure, so TryProbeStaSupport yields true and
/// RequireStaSupport does not throw from here.
/// </summary>
private static bool IsStaSupported(bool throwOnFailure)
{
return 
true;
}

/// <summary>
/// Result order: the cached AppDomain value, else a thread probe, and an answer still undetermined
/// counts as unsupported; NoInlining keeps the JIT from folding this method into callers.
/// </summary>
[
MethodImpl(MethodImplOptions.NoInlining)]
private static bool ProbeStaSupport(bool throwOnFailure)
{
// Flag null means no answer yet; it stays null when the cache is absent or unrecognized and the
// thread probe fails.
FlagState state = new FlagState();
state.Flag = default(bool?);
bool hadCachedValue;
try
{
// Any exception while reading AppDomain data is swallowed, which leaves Flag null so the probe
// runs.
string cached = AppDomain.CurrentDomain.GetData(
StringTable.bgg(-533184014)) as string;

if (cached != null)
{
// Only the two recognized cache strings set Flag; any other string is treated as no cache.
if (cached == StringTable.bgg(-533184019))
{
state.Flag = new bool?(
false);
}
else
if (cached == StringTable.bgg(-533184043))
{
state.Flag = new bool?(
true);
}
}
}
catch
{
}

// Taken before probing so that an answer read from the cache is not written back.
hadCachedValue = state.Flag.HasValue;

if (!state.Flag.HasValue)
{
try
{
// On Windows ProbeVisualStyles runs, and because InitializeVisualStyles swallows its own
// exceptions, Flag becomes true whenever the STA thread starts; elsewhere MarkUnsupported sets
// false. A failure to create or start the thread lands in the empty catch and leaves Flag null.
if (PlatformRegistryInfo.IsWindowsFamily())
{
RunOnStaThread(new ThreadStart(state.ProbeVisualStyles));
}
else
{
RunOnStaThread(new ThreadStart(state.MarkUnsupported));
}
}
catch
{
}
}

// Only a freshly found answer is cached; a null result is not stored, so the next call probes
// again.
if (!hadCachedValue && state.Flag.HasValue)
{
try
{
AppDomain.CurrentDomain.SetData(StringTable.bgg(-533184014), state.Flag.Value ? StringTable.bgg(-533184043) : StringTable.bgg(-533184019));
}
catch
{
}
}

// GetValueOrDefault maps null to false, so a failed probe is reported like an unsupported
// platform.
if (state.Flag.GetValueOrDefault())
{
return 
true;
}

if (throwOnFailure)
{
throw new Exception(StringTable.bgg(-533184035));
}

return 
false;
}

/// <summary>
/// Blocks the calling thread until the work finishes on a new STA thread; nothing is returned,
/// results travel through the delegate's target object.
/// </summary>
private static void RunOnStaThread(ThreadStart work)
{
ThreadRunState state = new ThreadRunState();
state.Work = work;
state.Failure = null;
Thread thread = new Thread(new ThreadStart(state.RunRecordingFailure));
// Apartment state has to be set before Start; afterwards the runtime no longer accepts a change.
thread.SetApartmentState(
ApartmentState.STA);
// A background thread does not keep the process alive if it is still running at shutdown.
thread.IsBackground = 
true;
thread.Start();
thread.Join();
// RunRecordingFailure catches exceptions on the worker, so they surface here on the caller instead
// of ending the process as unhandled thread exceptions.
if (state.Failure != null)
{
throw 
state.Failure;
}
}

/// <summary>
/// Any exception is swallowed, so callers cannot tell whether visual styles were enabled.
/// </summary>
private static void InitializeVisualStyles()
{
try
{
Application.EnableVisualStyles();
// Pumps pending messages on the current STA thread.
Application.DoEvents();
}
catch
{
}
}

public static bool TryProbeStaSupport()
{
return IsStaSupported(
false);
}

public static void RequireStaSupport()
{
IsStaSupported(
true);
}

public static void Placeholder()
{
}

private sealed partial class FlagState
{

/// <summary>
/// Written on the worker and read by the caller after Join returns, so the caller sees the final
/// value.
/// </summary>
public bool? Flag;

public FlagState()
{
}

/// <summary>
/// Windows: the probe counts as passed once visual styles could be set up on the STA thread.
/// </summary>
internal void ProbeVisualStyles()
{
InitializeVisualStyles();
Flag = true;
}

/// <summary>
/// Other platforms have no STA user interface.
/// </summary>
internal void MarkUnsupported()
{
Flag = false;
}
}

private sealed partial class ThreadRunState
{

public ThreadStart Work;

/// <summary>
/// Set only when Work throws; null means the work completed.
/// </summary>
public Exception Failure;

public ThreadRunState()
{
}

/// <summary>
/// Runs the work and records its failure for the waiting caller instead of letting it end the
/// thread.
/// </summary>
internal void RunRecordingFailure()
{
try
{
Work();
}
catch (Exception ex)
{
Failure = ex;
}
}
}
}

/// <summary>
/// Plain holder pairing a title and footer with a text Buffer and a list of ScanState entries.
/// </summary>
internal sealed class LogContext
{

public string Title;

public string Footer;

/// <summary>
/// Readonly fixes the builder instance; its contents stay mutable.
/// </summary>
public readonly System.Text.StringBuilder Buffer = 
new System.Text.StringBuilder();

public List<ScanState> Entries = 
new List<ScanState>();

public LogContext()
{
}
}

internal sealed partial class CdrCleanupViewModel : GalaSoft.MvvmLight.ViewModelBase
{
private GalaSoft.MvvmLight.Command.RelayCommand _brokenCharCommand;

private GalaSoft.MvvmLight.Command.RelayCommand _deleteCharRectShapesCommand;

private Corel.Interop.VGCore.IVGApplication _application;

private Corel.Interop.VGCore.Document _document;
public CdrCleanupViewModel()
{
// The false argument is MvvmLight's keepTargetAlive flag, so the command does not keep the target
// of the Action alive on its own.
BrokenCharCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(RunBrokenChar), 
false);
DeleteCharRectShapesCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(RunDeleteCharRectShapes), 
false);
}

/// <summary>
/// The private setter lets only the constructor assign the command; bindings read it once, since no
/// change notification is raised.
/// </summary>
public GalaSoft.MvvmLight.Command.RelayCommand BrokenCharCommand
{
get
{
return 
_brokenCharCommand;
}

private set
{
_brokenCharCommand = 
value;
}
}

public GalaSoft.MvvmLight.Command.RelayCommand DeleteCharRectShapesCommand
{
get
{
return 
_deleteCharRectShapesCommand;
}

private set
{
_deleteCharRectShapesCommand = 
value;
}
}
}

internal sealed partial class AnnotationOptionsViewModel : GalaSoft.MvvmLight.ViewModelBase
{
private readonly System.Collections.Generic.IReadOnlyList<string> _modeOptions;

private string _selectedMode;

private readonly System.Collections.Generic.IReadOnlyList<string> _targetOptions;

private string _selectedTarget;

private bool _annotateWidth;

private bool _annotateHeight;

private readonly System.Collections.Generic.IReadOnlyList<string> _widthPositionOptions;

private string _widthPosition;

private readonly System.Collections.Generic.IReadOnlyList<string> _heightPositionOptions;

private string _heightPosition;

private readonly System.Collections.Generic.IReadOnlyList<string> _offsetOptions;

private string _offset;

private readonly System.Collections.Generic.IReadOnlyList<string> _unitOptions;

private string _selectedUnit;

private readonly System.Collections.Generic.IReadOnlyList<string> _precisionOptions;

private string _precision;

private readonly System.Collections.Generic.IReadOnlyList<string> _textSizeOptions;

private string _textSize;

private readonly System.Collections.Generic.IReadOnlyList<string> _outlineWidthOptions;

private string _outlineWidth;

private readonly System.Collections.Generic.IReadOnlyList<string> _minGapOptions;

private string _minGap;

private bool _showUnits;

private readonly System.Collections.Generic.IReadOnlyList<ColorOption> _colorOptions;

private ColorOption _selectedColor;

private bool _isAdvancedExpanded;

private GalaSoft.MvvmLight.Command.RelayCommand _annotateCommand;

private GalaSoft.MvvmLight.Command.RelayCommand _clearCommand;
public AnnotationOptionsViewModel()
{
// Each default is taken from the same string key as one of the options, so it equals that entry by
// value; for example _selectedMode uses the first mode's key, so IsSizeMode starts true.
List<string> modes = new List<string>();
modes.Add(StringTable.bgg(-533190056));
modes.Add(StringTable.bgg(-533085656));
modes.Add(StringTable.bgg(-533085669));
_modeOptions = modes;
_selectedMode = StringTable.bgg(-533190056);
List<string> targets = new List<string>();
targets.Add(StringTable.bgg(-533085692));
targets.Add(StringTable.bgg(-533085910));
_targetOptions = targets;
_selectedTarget = StringTable.bgg(-533085910);
_annotateWidth = 
true;
_annotateHeight = 
true;
List<string> widthPositions = new List<string>();
widthPositions.Add(StringTable.bgg(-533085455));
widthPositions.Add(StringTable.bgg(-533085937));
_widthPositionOptions = widthPositions;
_widthPosition = StringTable.bgg(-533085455);
List<string> heightPositions = new List<string>();
heightPositions.Add(StringTable.bgg(-533085442));
heightPositions.Add(StringTable.bgg(-533085715));
_heightPositionOptions = heightPositions;
_heightPosition = StringTable.bgg(-533085442);
List<string> offsets = new List<string>();
offsets.Add(StringTable.bgg(-533085461));
offsets.Add(StringTable.bgg(-533085485));
offsets.Add(StringTable.bgg(-533085478));
offsets.Add(StringTable.bgg(-533085503));
offsets.Add(StringTable.bgg(-533085496));
_offsetOptions = offsets;
// Starting empty makes IsOffsetEmpty true until the user picks or types a value.
_offset = 
string.Empty;
List<string> units = new List<string>();
units.Add(StringTable.bgg(-533177204));
units.Add(StringTable.bgg(-533189917));
units.Add(StringTable.bgg(-533196177));
_unitOptions = units;
_selectedUnit = StringTable.bgg(-533177204);
List<string> precisions = new List<string>();
precisions.Add(StringTable.bgg(-533184019));
precisions.Add(StringTable.bgg(-533184043));
precisions.Add(StringTable.bgg(-533085513));
precisions.Add(StringTable.bgg(-533085505));
precisions.Add(StringTable.bgg(-533085529));
_precisionOptions = precisions;
_precision = StringTable.bgg(-533085513);
List<string> textSizes = new List<string>();
textSizes.Add(StringTable.bgg(-533085521));
textSizes.Add(StringTable.bgg(-533085485));
textSizes.Add(StringTable.bgg(-533085545));
textSizes.Add(StringTable.bgg(-533085538));
textSizes.Add(StringTable.bgg(-533085503));
textSizes.Add(StringTable.bgg(-533085563));
textSizes.Add(StringTable.bgg(-533085556));
textSizes.Add(StringTable.bgg(-533085317));
textSizes.Add(StringTable.bgg(-533085342));
textSizes.Add(StringTable.bgg(-533085335));
textSizes.Add(StringTable.bgg(-533085360));
textSizes.Add(StringTable.bgg(-533085346));
textSizes.Add(StringTable.bgg(-533118008));
_textSizeOptions = textSizes;
_textSize = StringTable.bgg(-533085485);
List<string> outlineWidths = new List<string>();
outlineWidths.Add(StringTable.bgg(-533085372));
outlineWidths.Add(StringTable.bgg(-533085390));
outlineWidths.Add(StringTable.bgg(-533085384));
outlineWidths.Add(StringTable.bgg(-533085402));
outlineWidths.Add(StringTable.bgg(-533085396));
outlineWidths.Add(StringTable.bgg(-533085414));
_outlineWidthOptions = outlineWidths;
_outlineWidth = 
string.Empty;
List<string> minGaps = new List<string>();
minGaps.Add(StringTable.bgg(-533184043));
minGaps.Add(StringTable.bgg(-533085505));
minGaps.Add(StringTable.bgg(-533085461));
minGaps.Add(StringTable.bgg(-533085485));
minGaps.Add(StringTable.bgg(-533085503));
_minGapOptions = minGaps;
_minGap = StringTable.bgg(-533085461);
_showUnits = 
true;
List<ColorOption> colors = new List<ColorOption>();
colors.Add(new ColorOption(StringTable.bgg(-533085440), StringTable.bgg(-533085773)));
colors.Add(new ColorOption(StringTable.bgg(-533085427), StringTable.bgg(-533085190)));
colors.Add(new ColorOption(StringTable.bgg(-533085212), StringTable.bgg(-533085231)));
colors.Add(new ColorOption(StringTable.bgg(-533085245), StringTable.bgg(-533085240)));
colors.Add(new ColorOption(StringTable.bgg(-533085254), StringTable.bgg(-533085273)));
colors.Add(new ColorOption(StringTable.bgg(-533085295), StringTable.bgg(-533085282)));
_colorOptions = colors;
// ColorOptions reads _colorOptions, so this line must follow the assignment above or it would
// index a null list.
_selectedColor = ColorOptions[
0];
AnnotateCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(Annotate), 
false);
ClearCommand = new GalaSoft.MvvmLight.Command.RelayCommand(new Action(Clear), 
false);
}

public System.Collections.Generic.IReadOnlyList<string> ModeOptions
{
get
{
return 
_modeOptions;
}
}

public string SelectedMode
{
get
{
return 
_selectedMode;
}

// Raises five notifications even when the value is unchanged; getters such as IsSizeMode read
// _selectedMode, so a view refreshes them only if a notification names them.
set
{
_selectedMode = 
value;
RaisePropertyChanged(StringTable.bgg(-533085304));
RaisePropertyChanged(StringTable.bgg(-533085059));
RaisePropertyChanged(StringTable.bgg(-533085076));
RaisePropertyChanged(StringTable.bgg(-533085120));
RaisePropertyChanged(StringTable.bgg(-533085130));
}
}

public bool IsSizeMode
{
get
{
// String equality against the same key the first mode option uses; an unlisted mode makes all
// three mode flags false.
return _selectedMode == 
StringTable.bgg(-533190056);
}
}

public bool IsSpacingMode
{
get
{
return _selectedMode == 
StringTable.bgg(-533085656);
}
}

public bool IsSmartMode
{
get
{
return _selectedMode == 
StringTable.bgg(-533085669);
}
}

public bool CanAnnotate
{
get
{
return (
true);
}
}

public System.Collections.Generic.IReadOnlyList<string> TargetOptions
{
get
{
return 
_targetOptions;
}
}

public string SelectedTarget
{
get
{
return 
_selectedTarget;
}

set
{
_selectedTarget = 
value;
RaisePropertyChanged(StringTable.bgg(-533085148));
}
}

public bool AnnotateWidth
{
get
{
return 
_annotateWidth;
}

set
{
_annotateWidth = 
value;
RaisePropertyChanged(StringTable.bgg(-533085153));
}
}

public bool AnnotateHeight
{
get
{
return 
_annotateHeight;
}

set
{
_annotateHeight = 
value;
RaisePropertyChanged(StringTable.bgg(-533084941));
}
}

public System.Collections.Generic.IReadOnlyList<string> WidthPositionOptions
{
get
{
return 
_widthPositionOptions;
}
}

public string WidthPosition
{
get
{
return 
_widthPosition;
}

set
{
_widthPosition = 
value;
RaisePropertyChanged(StringTable.bgg(-533084954));
}
}

public System.Collections.Generic.IReadOnlyList<string> HeightPositionOptions
{
get
{
return 
_heightPositionOptions;
}
}

public string HeightPosition
{
get
{
return 
_heightPosition;
}

set
{
_heightPosition = 
value;
RaisePropertyChanged(StringTable.bgg(-533084966));
}
}

public System.Collections.Generic.IReadOnlyList<string> OffsetOptions
{
get
{
return 
_offsetOptions;
}
}

public string Offset
{
get
{
return 
_offset;
}

set
{
// Two notifications are raised because IsOffsetEmpty is computed from Offset and has no field of
// its own.
_offset = 
value;
RaisePropertyChanged(StringTable.bgg(-533084979));
RaisePropertyChanged(StringTable.bgg(-533085000));
}
}

public bool IsOffsetEmpty
{
get
{
// Whitespace-only text also counts as empty.
return 
string.IsNullOrWhiteSpace(Offset);
}
}

public System.Collections.Generic.IReadOnlyList<string> UnitOptions
{
get
{
return 
_unitOptions;
}
}

public string SelectedUnit
{
get
{
return 
_selectedUnit;
}

set
{
_selectedUnit = 
value;
RaisePropertyChanged(StringTable.bgg(-533085012));
}
}

public System.Collections.Generic.IReadOnlyList<string> PrecisionOptions
{
get
{
return 
_precisionOptions;
}
}

public string Precision
{
get
{
return 
_precision;
}

set
{
_precision = 
value;
RaisePropertyChanged(StringTable.bgg(-533085055));
}
}

public System.Collections.Generic.IReadOnlyList<string> TextSizeOptions
{
get
{
return 
_textSizeOptions;
}
}

public string TextSize
{
get
{
return 
_textSize;
}

set
{
// The second notification matters because OutlineWidthPlaceholder is computed from TextSize and
// has no setter to announce itself.
_textSize = 
value;
RaisePropertyChanged(StringTable.bgg(-533084815));
RaisePropertyChanged(StringTable.bgg(-533084830));
}
}

public System.Collections.Generic.IReadOnlyList<string> OutlineWidthOptions
{
get
{
return 
_outlineWidthOptions;
}
}

public string OutlineWidth
{
get
{
return 
_outlineWidth;
}

set
{
// Two notifications again, because IsOutlineWidthEmpty derives from OutlineWidth.
_outlineWidth = 
value;
RaisePropertyChanged(StringTable.bgg(-533084836));
RaisePropertyChanged(StringTable.bgg(-533084879));
}
}

public bool IsOutlineWidthEmpty
{
get
{
return 
string.IsNullOrWhiteSpace(OutlineWidth);
}
}

/// <summary>
/// Converts the text size from points to millimetres (25.4 mm per inch, 72 points per inch) and
/// takes a sixteenth; for TextSize 12: 12 × 25.4 / 72 ≈ 4.2333 mm, / 16 ≈ 0.26458, then formatted
/// and suffixed.
/// </summary>
public string OutlineWidthPlaceholder
{
get
{
double size;
// TryParse uses the current culture; text that is not a number, zero or negative yields the fixed
// fallback string instead.
if (!double.TryParse(TextSize, out size) || size <= 0.0)
{
return StringTable.bgg(-533169900);
}
return (size * 25.4 / 
72.0 / 16.0).ToString(StringTable.bgg(-533108862)) + StringTable.bgg(-533084881);
}
}

public System.Collections.Generic.IReadOnlyList<string> MinGapOptions
{
get
{
return 
_minGapOptions;
}
}

public string MinGap
{
get
{
return 
_minGap;
}

set
{
_minGap = 
value;
RaisePropertyChanged(StringTable.bgg(-533084904));
}
}

public bool ShowUnits
{
get
{
return 
_showUnits;
}

set
{
_showUnits = 
value;
RaisePropertyChanged(StringTable.bgg(-533084917));
}
}

public System.Collections.Generic.IReadOnlyList<ColorOption> ColorOptions
{
get
{
return 
_colorOptions;
}
}

/// <summary>
/// Any ColorOption is accepted, including one not in ColorOptions, and no check is made for null.
/// </summary>
public ColorOption SelectedColor
{
get
{
return 
_selectedColor;
}

set
{
_selectedColor = 
value;
RaisePropertyChanged(StringTable.bgg(-533084677));
}
}

public bool IsAdvancedExpanded
{
get
{
return 
_isAdvancedExpanded;
}

set
{
// The setter raises one notification per set, even when the value does not change.
_isAdvancedExpanded = 
value;
RaisePropertyChanged(StringTable.bgg(-533122158));
}
}

/// <summary>
/// Built in the constructor with the same keepTargetAlive false setting as ClearCommand.
/// </summary>
public GalaSoft.MvvmLight.Command.RelayCommand AnnotateCommand
{
get
{
return 
_annotateCommand;
}

private set
{
_annotateCommand = 
value;
}
}

public GalaSoft.MvvmLight.Command.RelayCommand ClearCommand
{
get
{
return 
_clearCommand;
}

private set
{
_clearCommand = 
value;
}
}
}
