using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Collections.Concurrent;

internal static partial class CallerGuard
{
    private static StreamBuffer buffer;
    private static int hashSeed;
    private static int position;
    private static short version;
    private static byte[] keyData;
    private static ConcurrentDictionary<int, string> stringCache;
    private static CallerFlags callerFlags;
    private static byte[] data;
    private static int length;

    private sealed class StreamBuffer
    {
        private Stream stream;
        private byte[] scratch;
        public StreamBuffer(Stream source)
        {
            this.stream = source;
            this.scratch = new byte[4];
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static CallerGuard()
    {
        // The cache is created before anything else runs in this constructor.
        stringCache = new ConcurrentDictionary<int, string>();

        // Skips two frames, and the index is then reset to 0 to read the first frame left.
        int _skipLocal = (3 - 1);
        StackTrace _trace = new StackTrace(_skipLocal, false);
        _skipLocal = _skipLocal - (3 - 1);
        StackFrame _frame = _trace.GetFrame(_skipLocal);
        int _currentFrame = _skipLocal;

        // If too few frames remain, this falls back to frame 1 of a full trace.
        if (_frame == null)
        {
            _trace = new StackTrace();
            _currentFrame = (6 - 5);
            _frame = _trace.GetFrame(_currentFrame);
        }

        int _initHash = -1730279013;
        MethodBase _method = _frame?.GetMethod();
        if (_frame != null)
        {
            // Each branch XORs in a different constant and sets a different flag, so the final
            // seed depends on which path was taken.
            _initHash ^= 314179584;
        }
        Type _declType = _method?.DeclaringType;
        // Frames reached through RuntimeMethodHandle are flagged Reflection.
        if (_declType == (typeof(System.RuntimeMethodHandle)))
        {
            _initHash ^= (807 + _skipLocal);
            callerFlags = CallerFlags.Reflection | callerFlags;
        }
        else if (_declType == null)
        {
            if (dw(_trace, _currentFrame))
            {
                _initHash ^= (24036 - _skipLocal);
                callerFlags = CallerFlags.Trusted | callerFlags;
            }
            else
            {
                callerFlags |= CallerFlags.Unresolved;
                _initHash ^= 37046;
            }
        }
        else
        {
            callerFlags |= CallerFlags.Trusted;
            _initHash ^= (24036 - _skipLocal);
        }

        // hashSeed is 0 before this line, so it ends up equal to _initHash.
        hashSeed = _initHash + hashSeed;
    }
}
