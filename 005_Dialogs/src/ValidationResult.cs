/*
 * Collects a validation outcome: valid and enabled flags, a detail string, an error message, a log
 * builder and an error list.
 */
using System.Collections.Generic;
using System.Text;

internal sealed class ValidationResult
{
    private bool isValid;
    private string detail;
    private bool isEnabled;

    public readonly StringBuilder Log = new StringBuilder();

    public readonly List<string> Errors = new List<string>();

    /// <summary>
    /// IsValid and IsEnabled are each overloaded: the parameterless form reads the flag and the
    /// bool form sets it, and both flags start false.
    /// </summary>
    public bool IsValid()
    {
        return isValid;
    }

    public void IsValid(bool value)
    {
        isValid = value;
    }

    public string GetDetail()
    {
        return detail;
    }

    public void SetDetail(string value)
    {
        detail = value;
    }

    public string ErrorMessage { get; set; }

    public bool IsEnabled()
    {
        return isEnabled;
    }

    public void IsEnabled(bool value)
    {
        isEnabled = value;
    }
}
