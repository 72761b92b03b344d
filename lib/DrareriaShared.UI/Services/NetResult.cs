namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// The outcome of one back-end call: whether it succeeded, the server's message when it did
    /// not, and the value read from the reply. It converts to that value where the caller wants
    /// only the data.
    /// </summary>
    public class NetResult<T>
    {
        public bool Success { get; set; }

        public int StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        public T Data { get; set; }

        public static implicit operator T(NetResult<T> result) => result == null ? default(T) : result.Data;
    }
}
