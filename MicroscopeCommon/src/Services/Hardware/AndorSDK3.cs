/*
 * Wraps the native camera library atcore.dll through platform invoke so that managed code can
 * initialise the library, open a camera by index and read, write and run its named features. Every
 * public method forwards to one private extern and returns the native status code unchanged, and
 * callers compare it with AT_SUCCESS. The camera handle comes back from Open, and every feature,
 * command and buffer call takes it. Feature names are passed as strings and wrapped in a
 * StringBuilder before each call. Image data flows through caller-owned native buffers:
 * QueueBuffer hands one over, WaitBuffer returns a filled one, and Flush clears the queue.
 */
using System;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Services.Hardware
{
    public static class AndorSDK3
    {
        /// <summary>
        /// Status and handle values the native library uses; AT_SUCCESS is the only code the
        /// wrappers' callers should treat as success, and AT_ERR_TIMEDOUT is what a wait that runs
        /// out of time reports.
        /// </summary>
        public static int AT_SUCCESS => 0;
        public static int AT_ERR_TIMEDOUT => 13;
        public static int AT_HANDLE_SYSTEM => 1;

        [DllImport("atcore.dll")]
        private static extern int AT_InitialiseLibrary();

        [DllImport("atcore.dll")]
        private static extern int AT_FinaliseLibrary();

        [DllImport("atcore.dll")]
        private static extern int AT_Open(int CameraIndex, ref int Hndl);

        [DllImport("atcore.dll")]
        private static extern int AT_Close(int Hndl);

        /// <summary>
        /// CharSet.Unicode marshals the feature names as UTF-16 wide strings; the imports without
        /// it take no string arguments.
        /// </summary>
        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetInt(int Hndl, System.Text.StringBuilder Feature, ref long Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetInt(int Hndl, System.Text.StringBuilder Feature, long Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetBool(int Hndl, System.Text.StringBuilder Feature, ref int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetBool(int Hndl, System.Text.StringBuilder Feature, int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetFloat(int Hndl, System.Text.StringBuilder Feature, ref double Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetFloat(int Hndl, System.Text.StringBuilder Feature, double Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetEnumIndex(int Hndl, System.Text.StringBuilder Feature, ref int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetEnumStringByIndex(int Hndl, System.Text.StringBuilder Feature, int Index, System.Text.StringBuilder String, int StringLength);


        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetEnumCount(int Hndl, System.Text.StringBuilder Feature, ref int Count);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetEnumIndex(int Hndl, System.Text.StringBuilder Feature, int Value);


        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetEnumeratedString(int Hndl, System.Text.StringBuilder Feature, System.Text.StringBuilder String);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_Command(int Hndl, System.Text.StringBuilder Feature);
    
        [DllImport("atcore.dll")]
        private static extern int AT_QueueBuffer(int Hndl, IntPtr Buffer, Int32 BufferSize);
        
        /// <summary>
        /// Both the buffer pointer and its size are passed by reference because the native side
        /// writes back which queued buffer was filled and how many bytes it holds.
        /// </summary>
        [DllImport("atcore.dll")]
        private static extern int AT_WaitBuffer(int Hndl, ref IntPtr Buffer,ref  Int32 BufferSize, UInt32 Timeout);

        [DllImport("atcore.dll")]
        private static extern int AT_Flush(int Hndl);
        
        public static int InitialiseLibrary()
        {
            return AT_InitialiseLibrary();
        }

        public static int FinaliseLibrary()
        {
            return AT_FinaliseLibrary();
        }

        public static int Open(int CameraIndex, ref int Hndl)
        {
            return AT_Open(CameraIndex, ref Hndl);
        }

        public static int Close(int Hndl)
        {
            return AT_Close(Hndl);
        }

        public static int GetInt(int Hndl, string Feature, ref long Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_GetInt(Hndl, feature, ref Value);
        }

        public static int SetInt(int Hndl, string Feature, Int64 Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_SetInt(Hndl, feature, Value);
        }

        public static int GetBool(int Hndl, string Feature, ref int Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_GetBool(Hndl, feature, ref Value);
        }

        /// <summary>
        /// The native call takes an int flag, so true is sent as 1 and false as 0; GetBool likewise
        /// returns the flag as an int rather than a bool.
        /// </summary>
        public static int SetBool(int Hndl, string Feature, bool Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            if(Value)
            { return AT_SetBool(Hndl, feature, 1); }
            else
            { return AT_SetBool(Hndl, feature, 0); }
        }

        public static int GetFloat(int Hndl, string Feature, ref double Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_GetFloat(Hndl, feature, ref Value);
        }

        public static int SetFloat(int Hndl, string Feature, Double Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_SetFloat(Hndl, feature, Value);
        }

        public static int GetEnumIndex(int Hndl, string Feature, ref int Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_GetEnumIndex(Hndl, feature, ref Value);
        }

        public static int GetEnumStringByIndex(int Hndl, string Feature, int Index, out string String)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);
            // The returned text is limited by this builder: the native call gets the same capacity
            // of 100 characters as its length argument.
            System.Text.StringBuilder str = new System.Text.StringBuilder(100);
            int ret = AT_GetEnumStringByIndex(Hndl, feature, Index, str, 100);
            // The string is copied out even when ret is not AT_SUCCESS, so callers must check ret
            // before trusting String.
            String = str.ToString();
            return ret;
        }

        public static int GetEnumCount(int Hndl, string Feature, ref int Count)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_GetEnumCount(Hndl, feature, ref Count);
        }

        public static int SetEnumIndex(int Hndl, string Feature, int Value)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_SetEnumIndex(Hndl, feature, Value);
        }

        public static int SetEnumeratedString(int Hndl, string Feature, string String)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);
            System.Text.StringBuilder str = new System.Text.StringBuilder(String);

            return AT_SetEnumeratedString(Hndl, feature, str);
        }

        public static int Command(int Hndl, string Feature)
        {
            System.Text.StringBuilder feature = new System.Text.StringBuilder(Feature);

            return AT_Command(Hndl, feature);
        }

        /// <summary>
        /// The buffer memory is owned by the caller and must stay valid and unmoved until
        /// WaitBuffer hands it back or Flush is called.
        /// </summary>
        public static int QueueBuffer(int Hndl, IntPtr Buffer, Int32 BufferSize)
        {
            return AT_QueueBuffer(Hndl, Buffer, BufferSize);
        }

        public static int WaitBuffer(int Hndl, ref IntPtr Buffer, ref Int32 BufferSize, UInt32 Timeout)
        {
            return AT_WaitBuffer(Hndl, ref Buffer, ref BufferSize, Timeout);
        }

        public static int Flush(int Hndl)
        {
            return AT_Flush(Hndl);
        }
    }
}
