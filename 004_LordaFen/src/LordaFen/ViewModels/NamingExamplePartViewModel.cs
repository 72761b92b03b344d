/*
 * One labelled text piece of a naming example, where IsValue always mirrors IsConnector inverted.
 */
namespace LordaFen.ViewModels
{
    public sealed class NamingExamplePartViewModel
    {
        public string Label { get; set; }
        public string Text { get; set; }
        public bool IsConnector { get; set; }
        public bool IsValue => !IsConnector;
    }
}
