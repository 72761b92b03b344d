/*
 * Routes a bridge action name to a handler through a fixed table and wraps whatever the handler
 * returns in a JSON result object. ExecuteCommand first rejects a null ICdrService, then looks up
 * the action, then runs the handler inside a try block. The returned value is serialized with
 * SnakeCaseJson.SnakeCaseSerializer and placed under the result key beside a true status flag.
 * Each kind of failure goes through Failure, which puts a message and an optional detail in an
 * "error" object beside a false status flag. All handlers are methods of one shared
 * HandlerRegistry instance.
 */
using DrareriaInterface.Cdr;
using BrareRia.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using SilverUtil.Logging;

/// <summary>
/// Processes one bridge message by its action name and returns the result object.
/// Every exception thrown by an action is caught: a failing action yields ok:false, never a crash.
/// An action without a handler comes back as ok:false too.
/// </summary>
internal static partial class CommandRouter
{
    /// <summary>
    /// Every table entry has this shape: it takes the ICdrService and the request's JObject and
    /// returns any object, which ExecuteCommand then serializes. A handler that returns null
    /// produces a JSON null result, not a failure.
    /// </summary>
    private delegate object CommandHandler(ICdrService cdr, JObject data);

    /// <summary>
    /// Built once when the class is first used, with each delegate bound to
    /// HandlerRegistry.Instance. The keys come from ResourceStrings and use the default string
    /// comparer, so lookup is ordinal and case-sensitive. The initializer assigns through the
    /// indexer, so a repeated key silently replaces the earlier entry instead of throwing. A new
    /// action therefore needs a key that no other entry uses.
    /// </summary>
    private static readonly Dictionary<string, CommandHandler> Actions = new Dictionary<string, CommandHandler>
    {
        [ResourceStrings.fqv(-1226112405)] = new CommandHandler(HandlerRegistry.Instance.GetCdrVersion),
        [ResourceStrings.fqv(-1226112105)] = new CommandHandler(HandlerRegistry.Instance.GetSelection),
        [ResourceStrings.fqv(-1226112124)] = new CommandHandler(HandlerRegistry.Instance.GetSelectedInUnit),
        [ResourceStrings.fqv(-1226112084)] = new CommandHandler(HandlerRegistry.Instance.GetPages),
        [ResourceStrings.fqv(-1226112035)] = new CommandHandler(HandlerRegistry.Instance.GetPageShapes),
        [ResourceStrings.fqv(-1226112055)] = new CommandHandler(HandlerRegistry.Instance.GetDocumentInfo),
        [ResourceStrings.fqv(-1226112013)] = new CommandHandler(HandlerRegistry.Instance.GetSelectionCount),
        [ResourceStrings.fqv(-1226112229)] = new CommandHandler(HandlerRegistry.Instance.GetBitmapPixelInfo),
        [ResourceStrings.fqv(-1226112254)] = new CommandHandler(HandlerRegistry.Instance.DeleteSelected),
        [ResourceStrings.fqv(-1226112211)] = new CommandHandler(HandlerRegistry.Instance.DuplicateSelected),
        [ResourceStrings.fqv(-1226112171)] = new CommandHandler(HandlerRegistry.Instance.MoveSelected),
        [ResourceStrings.fqv(-1226112190)] = new CommandHandler(HandlerRegistry.Instance.SetFillColor),
        [ResourceStrings.fqv(-1226112145)] = new CommandHandler(HandlerRegistry.Instance.ResizeSelected),
        [ResourceStrings.fqv(-1226111846)] = new CommandHandler(HandlerRegistry.Instance.ClearSelection),
        [ResourceStrings.fqv(-1226111867)] = new CommandHandler(HandlerRegistry.Instance.StretchSelected),
        [ResourceStrings.fqv(-1226111825)] = new CommandHandler(HandlerRegistry.Instance.GroupSelected),
        [ResourceStrings.fqv(-1226111781)] = new CommandHandler(HandlerRegistry.Instance.ConvertToCurves),
        [ResourceStrings.fqv(-1226111803)] = new CommandHandler(HandlerRegistry.Instance.BreakApart),
        [ResourceStrings.fqv(-1226111756)] = new CommandHandler(HandlerRegistry.Instance.BrokenElements),
        [ResourceStrings.fqv(-1226111969)] = new CommandHandler(HandlerRegistry.Instance.WeldBridges),
        [ResourceStrings.fqv(-1226111987)] = new CommandHandler(HandlerRegistry.Instance.NudgeSelected),
        [ResourceStrings.fqv(-1226111943)] = new CommandHandler(HandlerRegistry.Instance.SetManualBridgeMode),
        [ResourceStrings.fqv(-1226111963)] = new CommandHandler(HandlerRegistry.Instance.StartManualBridgeGetArea),
        [ResourceStrings.fqv(-1226111922)] = new CommandHandler(HandlerRegistry.Instance.MarkBridges),
        [ResourceStrings.fqv(-1226111879)] = new CommandHandler(HandlerRegistry.Instance.FixInnerHoles),
        [ResourceStrings.fqv(-1226111896)] = new CommandHandler(HandlerRegistry.Instance.CharSplitPrepare),
        [ResourceStrings.fqv(-1226111594)] = new CommandHandler(HandlerRegistry.Instance.CharSplitApply),
        [ResourceStrings.fqv(-1226111611)] = new CommandHandler(HandlerRegistry.Instance.SmartGroup),
        [ResourceStrings.fqv(-1226111566)] = new CommandHandler(HandlerRegistry.Instance.SetTextFont),
        [ResourceStrings.fqv(-1226111523)] = new CommandHandler(HandlerRegistry.Instance.CreateText),
        [ResourceStrings.fqv(-1226111542)] = new CommandHandler(HandlerRegistry.Instance.ExportForOcr),
        [ResourceStrings.fqv(-1226111497)] = new CommandHandler(HandlerRegistry.Instance.ContourPrepare),
        [ResourceStrings.fqv(-1226111517)] = new CommandHandler(HandlerRegistry.Instance.ContourApply),
        [ResourceStrings.fqv(-1226111734)] = new CommandHandler(HandlerRegistry.Instance.ContourTrace),
        [ResourceStrings.fqv(-1226111687)] = new CommandHandler(HandlerRegistry.Instance.BreakPngApply),
        [ResourceStrings.fqv(-1226111651)] = new CommandHandler(HandlerRegistry.Instance.DeleteShapesByName),
        [ResourceStrings.fqv(-1226111672)] = new CommandHandler(HandlerRegistry.Instance.ImportFile),
        [ResourceStrings.fqv(-1226111627)] = new CommandHandler(HandlerRegistry.Instance.ImportFileWithContext),
        [ResourceStrings.fqv(-1226111648)] = new CommandHandler(HandlerRegistry.Instance.CreateDocument),
        [ResourceStrings.fqv(-1226111347)] = new CommandHandler(HandlerRegistry.Instance.OpenDocument),
        [ResourceStrings.fqv(-1226111306)] = new CommandHandler(HandlerRegistry.Instance.SaveDocumentAs),
        [ResourceStrings.fqv(-1226111267)] = new CommandHandler(HandlerRegistry.Instance.SaveDocument),
        [ResourceStrings.fqv(-1226111289)] = new CommandHandler(HandlerRegistry.Instance.ReplaceSelection),
        [ResourceStrings.fqv(-1226111247)] = new CommandHandler(HandlerRegistry.Instance.FitViewToSelection),
        [ResourceStrings.fqv(-1226111464)] = new CommandHandler(HandlerRegistry.Instance.TagSelectedShape),
        [ResourceStrings.fqv(-1226111488)] = new CommandHandler(HandlerRegistry.Instance.FindTaggedShape),
        [ResourceStrings.fqv(-1226111447)] = new CommandHandler(HandlerRegistry.Instance.DeleteTaggedShape),
        [ResourceStrings.fqv(-1226111405)] = new CommandHandler(HandlerRegistry.Instance.SelectShapesByGuid),
        [ResourceStrings.fqv(-1226111365)] = new CommandHandler(HandlerRegistry.Instance.GetSelectedTags),
        [ResourceStrings.fqv(-1226111390)] = new CommandHandler(HandlerRegistry.Instance.GetDocumentTags),
        [ResourceStrings.fqv(-1226111092)] = new CommandHandler(HandlerRegistry.Instance.ExportTaggedImages),
        [ResourceStrings.fqv(-1226111047)] = new CommandHandler(HandlerRegistry.Instance.TagSelectedShapes),
        [ResourceStrings.fqv(-1226111070)] = new CommandHandler(HandlerRegistry.Instance.ClearTagsByGuid),
        [ResourceStrings.fqv(-1226111029)] = new CommandHandler(HandlerRegistry.Instance.ActivatePage),
        [ResourceStrings.fqv(-1226110985)] = new CommandHandler(HandlerRegistry.Instance.ActivateDocument),
        [ResourceStrings.fqv(-1226111203)] = new CommandHandler(HandlerRegistry.Instance.GetOpenDocuments),
        [ResourceStrings.fqv(-1226111225)] = new CommandHandler(HandlerRegistry.Instance.ExportAsImage),
        [ResourceStrings.fqv(-1226111182)] = new CommandHandler(HandlerRegistry.Instance.ExportSelectionBatch),
        [ResourceStrings.fqv(-1226111145)] = new CommandHandler(HandlerRegistry.Instance.ExportSelectionItem),
        [ResourceStrings.fqv(-1226111106)] = new CommandHandler(HandlerRegistry.Instance.ExportPageWhole),
        [ResourceStrings.fqv(-1226111124)] = new CommandHandler(HandlerRegistry.Instance.ExportPageItem),
        [ResourceStrings.fqv(-1226106734)] = new CommandHandler(HandlerRegistry.Instance.AnnotateDimensions),
        [ResourceStrings.fqv(-1226106701)] = new CommandHandler(HandlerRegistry.Instance.Undo),
        [ResourceStrings.fqv(-1226106712)] = new CommandHandler(HandlerRegistry.Instance.Redo),
        [ResourceStrings.fqv(-1226106659)] = new CommandHandler(HandlerRegistry.Instance.EcutNesting),
        [ResourceStrings.fqv(-1226106677)] = new CommandHandler(HandlerRegistry.Instance.BeginCdrBatch),
        [ResourceStrings.fqv(-1226106633)] = new CommandHandler(HandlerRegistry.Instance.EndCdrBatch),
    };

    /// <param name="cdr">null when the Editor could not be brought up.</param>
    /// <returns>A result object: ok with a value, or ok:false with an error object.</returns>
    public static JObject ExecuteCommand(ICdrService cdr, string action, JObject data)
    {
        // This check comes before the table lookup. With a null service, every action, known or
        // unknown, reports this same failure, and no handler ever receives a null ICdrService.
        if (cdr == null)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106651), ResourceStrings.fqv(-1226106866), string.Empty, 0);
            // The error text comes from ResourceStrings and the detail is a fixed non-empty
            // message, so Failure always writes the detail key here.
            return Failure(ResourceStrings.fqv(-1226106811), "CorelDRAW not brought up");
        }

        CommandHandler call;
        // An unknown action is logged and answered with a failure object rather than an exception,
        // so the caller still gets a result object.
        if (!Actions.TryGetValue(action, out call))
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106651), "bridge action " + action + " is not implemented by this plugin", string.Empty, 0);
            return Failure(ResourceStrings.fqv(-1226106378), "Action not implemented: " + action);
        }

        try
        {
            // The handler runs inside the try, so any exception it throws becomes a failure result
            // instead of reaching the caller.
            object value = call(cdr, data);
            // Serialization is also inside the try, so a value the serializer cannot convert is
            // reported as a failed action. Example: a handler that returns null gives a true
            // status with a JSON null result.
            JToken jtoken = value != null ? JToken.FromObject(value, SnakeCaseJson.SnakeCaseSerializer) : JValue.CreateNull();
            return new JObject
            {
                [ResourceStrings.fqv(-1226123354)] = true,
                [ResourceStrings.fqv(-1226123296)] = jtoken
            };
        }
        catch (Exception e)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106651), "bridge action " + action + " failed: " + e.Message, string.Empty, 0);
            // The exception message becomes the error text. When there is an inner exception, its
            // message becomes the detail; otherwise detail is null and Failure leaves that key
            // out.
            return Failure(e.Message, e.InnerException != null ? e.InnerException.Message : null);
        }
    }

    /// <summary>
    /// Example: Failure("x", "") returns an object with the status key set to false and an "error"
    /// object holding only the message key with "x". A non-empty detail adds a second key beside
    /// it.
    /// </summary>
    private static JObject Failure(string error, string detail)
    {
        JObject obj = new JObject
        {
            [ResourceStrings.fqv(-1226176360)] = error
        };
        if (!string.IsNullOrEmpty(detail))
            obj[ResourceStrings.fqv(-1226177641)] = detail;
        // The status key is the same one ExecuteCommand sets to true on success, so a caller can
        // test one key for both outcomes.
        return new JObject
        {
            [ResourceStrings.fqv(-1226123354)] = false,
            ["error"] = obj
        };
    }

    [Serializable]
    private sealed partial class HandlerRegistry
    {
        /// <summary>
        /// One instance serves every entry in Actions, so any state it holds is shared by all
        /// actions and every caller.
        /// </summary>
        public static readonly HandlerRegistry Instance = new HandlerRegistry();
    }
}
