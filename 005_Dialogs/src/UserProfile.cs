/// <summary>
/// Holds twelve profile values: title, nickname, avatar, verified flag, bio, points, temporary
/// points, level, rank, streak, and muted and hidden flags. Some are exposed as properties and
/// others as Get/Set or Is/Set method pairs. Every accessor just reads or writes its backing field,
/// with no validation, ranges or links between values, so Points and TempPoints change
/// independently. Until set, strings are null, numbers are 0 and flags are false.
/// </summary>
public sealed class UserProfile
{
    private string _title;
    private string _nickname;
    private string _avatar;
    private bool _verified;
    private string _bio;
    private int _points;
    private int _tempPoints;
    private int _level;
    private int _rank;
    private int _streak;
    private bool _muted;
    private bool _hidden;

    public string GetTitle()
    {
        return _title;
    }

    public void SetTitle(string title)
    {
        _title = title;
    }

    public string Nickname
    {
        get => _nickname;
        set => _nickname = value;
    }

    public string Avatar
    {
        get => _avatar;
        set => _avatar = value;
    }

    public bool IsVerified()
    {
        return _verified;
    }

    public void SetVerified(bool verified)
    {
        _verified = verified;
    }

    public string GetBio()
    {
        return _bio;
    }

    public void SetBio(string bio)
    {
        _bio = bio;
    }

    public int Points
    {
        get => _points;
        set => _points = value;
    }

    public int TempPoints
    {
        get => _tempPoints;
        set => _tempPoints = value;
    }

    public int GetLevel()
    {
        return _level;
    }

    public void SetLevel(int level)
    {
        _level = level;
    }

    public int GetRank()
    {
        return _rank;
    }

    public void SetRank(int rank)
    {
        _rank = rank;
    }

    public int GetStreak()
    {
        return _streak;
    }

    public void SetStreak(int streak)
    {
        _streak = streak;
    }

    public bool IsMuted()
    {
        return _muted;
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
    }

    public bool IsHidden()
    {
        return _hidden;
    }

    public void SetHidden(bool hidden)
    {
        _hidden = hidden;
    }
}
