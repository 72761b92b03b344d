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
    /// Each handler takes the editor service and the raw message data and returns any object. The
    /// router wraps that object in the success envelope, so a handler never builds the envelope
    /// itself.
    /// </summary>
    private delegate object CommandHandler(ICdrService cdr, JObject data);

    /// <summary>
    /// Keys use the default string comparer, so action names match only with the exact case.
    /// Entries are added through the indexer, so a repeated key does not throw: it silently
    /// replaces the earlier handler.
    /// </summary>
    private static readonly Dictionary<string, CommandHandler> Actions = new Dictionary<string, CommandHandler>
    {
        [ResourceStrings.fqv(-1226112405)] = new CommandHandler(HandlerRegistry.Instance.edw),
        [ResourceStrings.fqv(-1226112105)] = new CommandHandler(HandlerRegistry.Instance.edx),
        [ResourceStrings.fqv(-1226112124)] = new CommandHandler(HandlerRegistry.Instance.edy),
        [ResourceStrings.fqv(-1226112084)] = new CommandHandler(HandlerRegistry.Instance.edz),
        [ResourceStrings.fqv(-1226112035)] = new CommandHandler(HandlerRegistry.Instance.eea),
        [ResourceStrings.fqv(-1226112055)] = new CommandHandler(HandlerRegistry.Instance.eeb),
        [ResourceStrings.fqv(-1226112013)] = new CommandHandler(HandlerRegistry.Instance.eec),
        [ResourceStrings.fqv(-1226112229)] = new CommandHandler(HandlerRegistry.Instance.eed),
        [ResourceStrings.fqv(-1226112254)] = new CommandHandler(HandlerRegistry.Instance.eee),
        [ResourceStrings.fqv(-1226112211)] = new CommandHandler(HandlerRegistry.Instance.eef),
        [ResourceStrings.fqv(-1226112171)] = new CommandHandler(HandlerRegistry.Instance.eeg),
        [ResourceStrings.fqv(-1226112190)] = new CommandHandler(HandlerRegistry.Instance.eeh),
        [ResourceStrings.fqv(-1226112145)] = new CommandHandler(HandlerRegistry.Instance.eei),
        [ResourceStrings.fqv(-1226111846)] = new CommandHandler(HandlerRegistry.Instance.eej),
        [ResourceStrings.fqv(-1226111867)] = new CommandHandler(HandlerRegistry.Instance.eek),
        [ResourceStrings.fqv(-1226111825)] = new CommandHandler(HandlerRegistry.Instance.eel),
        [ResourceStrings.fqv(-1226111781)] = new CommandHandler(HandlerRegistry.Instance.eem),
        [ResourceStrings.fqv(-1226111803)] = new CommandHandler(HandlerRegistry.Instance.een),
        [ResourceStrings.fqv(-1226111756)] = new CommandHandler(HandlerRegistry.Instance.eeo),
        [ResourceStrings.fqv(-1226111969)] = new CommandHandler(HandlerRegistry.Instance.eep),
        [ResourceStrings.fqv(-1226111987)] = new CommandHandler(HandlerRegistry.Instance.eeq),
        [ResourceStrings.fqv(-1226111943)] = new CommandHandler(HandlerRegistry.Instance.eer),
        [ResourceStrings.fqv(-1226111963)] = new CommandHandler(HandlerRegistry.Instance.ees),
        [ResourceStrings.fqv(-1226111922)] = new CommandHandler(HandlerRegistry.Instance.eet),
        [ResourceStrings.fqv(-1226111879)] = new CommandHandler(HandlerRegistry.Instance.eeu),
        [ResourceStrings.fqv(-1226111896)] = new CommandHandler(HandlerRegistry.Instance.eev),
        [ResourceStrings.fqv(-1226111594)] = new CommandHandler(HandlerRegistry.Instance.eew),
        [ResourceStrings.fqv(-1226111611)] = new CommandHandler(HandlerRegistry.Instance.eex),
        [ResourceStrings.fqv(-1226111566)] = new CommandHandler(HandlerRegistry.Instance.eey),
        [ResourceStrings.fqv(-1226111523)] = new CommandHandler(HandlerRegistry.Instance.eez),
        [ResourceStrings.fqv(-1226111542)] = new CommandHandler(HandlerRegistry.Instance.efa),
        [ResourceStrings.fqv(-1226111497)] = new CommandHandler(HandlerRegistry.Instance.efb),
        [ResourceStrings.fqv(-1226111517)] = new CommandHandler(HandlerRegistry.Instance.efc),
        [ResourceStrings.fqv(-1226111734)] = new CommandHandler(HandlerRegistry.Instance.efd),
        [ResourceStrings.fqv(-1226111687)] = new CommandHandler(HandlerRegistry.Instance.efe),
        [ResourceStrings.fqv(-1226111651)] = new CommandHandler(HandlerRegistry.Instance.eff),
        [ResourceStrings.fqv(-1226111672)] = new CommandHandler(HandlerRegistry.Instance.efg),
        [ResourceStrings.fqv(-1226111627)] = new CommandHandler(HandlerRegistry.Instance.efh),
        [ResourceStrings.fqv(-1226111648)] = new CommandHandler(HandlerRegistry.Instance.efi),
        [ResourceStrings.fqv(-1226111347)] = new CommandHandler(HandlerRegistry.Instance.efj),
        [ResourceStrings.fqv(-1226111306)] = new CommandHandler(HandlerRegistry.Instance.efk),
        [ResourceStrings.fqv(-1226111267)] = new CommandHandler(HandlerRegistry.Instance.efl),
        [ResourceStrings.fqv(-1226111289)] = new CommandHandler(HandlerRegistry.Instance.efm),
        [ResourceStrings.fqv(-1226111247)] = new CommandHandler(HandlerRegistry.Instance.efn),
        [ResourceStrings.fqv(-1226111464)] = new CommandHandler(HandlerRegistry.Instance.efo),
        [ResourceStrings.fqv(-1226111488)] = new CommandHandler(HandlerRegistry.Instance.efp),
        [ResourceStrings.fqv(-1226111447)] = new CommandHandler(HandlerRegistry.Instance.efq),
        [ResourceStrings.fqv(-1226111405)] = new CommandHandler(HandlerRegistry.Instance.efr),
        [ResourceStrings.fqv(-1226111365)] = new CommandHandler(HandlerRegistry.Instance.efs),
        [ResourceStrings.fqv(-1226111390)] = new CommandHandler(HandlerRegistry.Instance.eft),
        [ResourceStrings.fqv(-1226111092)] = new CommandHandler(HandlerRegistry.Instance.efu),
        [ResourceStrings.fqv(-1226111047)] = new CommandHandler(HandlerRegistry.Instance.efv),
        [ResourceStrings.fqv(-1226111070)] = new CommandHandler(HandlerRegistry.Instance.efw),
        [ResourceStrings.fqv(-1226111029)] = new CommandHandler(HandlerRegistry.Instance.efx),
        [ResourceStrings.fqv(-1226110985)] = new CommandHandler(HandlerRegistry.Instance.efy),
        [ResourceStrings.fqv(-1226111203)] = new CommandHandler(HandlerRegistry.Instance.efz),
        [ResourceStrings.fqv(-1226111225)] = new CommandHandler(HandlerRegistry.Instance.ega),
        [ResourceStrings.fqv(-1226111182)] = new CommandHandler(HandlerRegistry.Instance.egb),
        [ResourceStrings.fqv(-1226111145)] = new CommandHandler(HandlerRegistry.Instance.egc),
        [ResourceStrings.fqv(-1226111106)] = new CommandHandler(HandlerRegistry.Instance.egd),
        [ResourceStrings.fqv(-1226111124)] = new CommandHandler(HandlerRegistry.Instance.ege),
        [ResourceStrings.fqv(-1226106734)] = new CommandHandler(HandlerRegistry.Instance.egf),
        [ResourceStrings.fqv(-1226106701)] = new CommandHandler(HandlerRegistry.Instance.egg),
        [ResourceStrings.fqv(-1226106712)] = new CommandHandler(HandlerRegistry.Instance.egh),
        [ResourceStrings.fqv(-1226106659)] = new CommandHandler(HandlerRegistry.Instance.egi),
        [ResourceStrings.fqv(-1226106677)] = new CommandHandler(HandlerRegistry.Instance.egj),
        [ResourceStrings.fqv(-1226106633)] = new CommandHandler(HandlerRegistry.Instance.egk),
    };

    /// <param name="cdr">null when the Editor could not be brought up.</param>
    /// <returns>A result object: ok with a value, or ok:false with an error object.</returns>
    public static JObject ExecuteCommand(ICdrService cdr, string action, JObject data)
    {
        // This runs before the action lookup, so with no editor every action, even an unknown one,
        // reports the not-brought-up error.
        if (cdr == null)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106651), ResourceStrings.fqv(-1226106866), string.Empty, 0);
            return Failure(ResourceStrings.fqv(-1226106811), "CorelDRAW not brought up");
        }

        CommandHandler call;
        // An unknown action is logged and answered with ok:false. The action name goes into the
        // detail text.
        if (!Actions.TryGetValue(action, out call))
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106651), "bridge action " + action + " is not implemented by this plugin", string.Empty, 0);
            return Failure(ResourceStrings.fqv(-1226106378), "Action not implemented: " + action);
        }

        try
        {
            // The handler runs inside the try, so any exception it throws becomes ok:false instead
            // of escaping to the caller.
            object value = call(cdr, data);
            // Serialization is also inside the try, so a value that cannot be converted ends up in
            // the catch. A null return becomes an explicit JSON null, so the value key is present
            // on every success.
            JToken jtoken = value != null ? JToken.FromObject(value, SnakeCaseJson.SnakeCaseSerializer) : JValue.CreateNull();
            return new JObject
            {
                [ResourceStrings.fqv(-1226123354)] = true,
                [ResourceStrings.fqv(-1226123296)] = jtoken
            };
        }
        catch (Exception e)
        {
            // Only one level of nesting is reported: the outer message becomes the error text and
            // the inner exception's message, if any, becomes the detail.
            LocalLogger.Warn(ResourceStrings.fqv(-1226106651), "bridge action " + action + " failed: " + e.Message, string.Empty, 0);
            return Failure(e.Message, e.InnerException != null ? e.InnerException.Message : null);
        }
    }

    /// <summary>
    /// The shape is {success key: false, "error": {text, optional detail}}. This is the same
    /// success key ExecuteCommand sets to true, so a caller can test one key for both outcomes.
    /// </summary>
    private static JObject Failure(string error, string detail)
    {
        JObject obj = new JObject
        {
            [ResourceStrings.fqv(-1226176360)] = error
        };
        // A null or empty detail leaves the detail key out entirely rather than writing an empty
        // value.
        if (!string.IsNullOrEmpty(detail))
            obj[ResourceStrings.fqv(-1226177641)] = detail;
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
        /// One shared instance whose methods are bound into Actions when the router type
        /// initializes. All handlers therefore share whatever state this instance holds.
        /// </summary>
        public static readonly HandlerRegistry Instance = new HandlerRegistry();
    }
}
