using System;

namespace QuasaVo.System
{
    internal static class NBImports
    {
        /// <summary>
        /// Both names point to the same native library, ValviVio.
        /// </summary>
        internal const String SystemDllName = "ValviVio";
        internal const String UidaiDllName = "ValviVio";
    }
}
