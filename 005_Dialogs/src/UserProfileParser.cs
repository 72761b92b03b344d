using Newtonsoft.Json.Linq;

/// <summary>
/// Reads the signed-in user's profile from the user-info reply, with the same keys the main window
/// reads from it.
/// </summary>
internal static class UserProfileParser
{
    /// <summary>
    /// Null when the text is not such a reply or carries no user object.
    /// </summary>
    public static UserProfile ParseProfile(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        JObject json;
        try
        {
            json = JObject.Parse(content);
        }
        catch
        {
            return null;
        }

        JObject data = json[ResourceStrings.Get(-1226151058)]?[ResourceStrings.Get(-1226065961)] as JObject;
        if (data == null)
        {
            return null;
        }

        UserProfile profile = new UserProfile();
        profile.SetTitle(data.Value<string>(ResourceStrings.Get(-1226065977)));
        profile.Nickname = data.Value<string>(ResourceStrings.Get(-1226177770));
        profile.Avatar = data.Value<string>(ResourceStrings.Get(-1226173142));
        profile.SetVerified(data.Value<bool?>(ResourceStrings.Get(-1226066093)).GetValueOrDefault());
        profile.SetBio(data.Value<string>(ResourceStrings.Get(-1226066112)));
        profile.Points = data.Value<int?>(ResourceStrings.Get(-1226165971)).GetValueOrDefault();
        profile.TempPoints = data.Value<int?>(ResourceStrings.Get(-1226065938)).GetValueOrDefault();
        profile.SetLevel(data.Value<int?>(ResourceStrings.Get(-1226088666)).GetValueOrDefault());
        profile.SetRank(data.Value<int?>(ResourceStrings.Get(-1226066148)).GetValueOrDefault());
        profile.SetStreak(data.Value<int?>(ResourceStrings.Get(-1226066168)).GetValueOrDefault());
        profile.SetMuted(data.Value<bool?>(ResourceStrings.Get(-1226066125)).GetValueOrDefault());
        profile.SetHidden(data.Value<bool?>(ResourceStrings.Get(-1226066142)).GetValueOrDefault());
        return profile;
    }

    /// <summary>
    /// A profile is complete once it names the user.
    /// </summary>
    public static bool IsValidProfile(UserProfile profile)
    {
        return profile != null && !string.IsNullOrWhiteSpace(profile.GetTitle());
    }
}
