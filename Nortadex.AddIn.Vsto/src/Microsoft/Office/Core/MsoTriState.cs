/*
 * Mirrors Office's tri-state flag, used where a setting may be true, false, mixed or toggled.
 */
namespace Microsoft.Office.Core
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        
        msoCTrue = 1,
        
        msoFalse = 0,
        
        /// <summary>
        /// True is -1 here, matching VARIANT_TRUE; msoCTrue is a separate value of 1.
        /// </summary>
        msoTrue = -1,
        
        msoTriStateMixed = -2,
        
        msoTriStateToggle = -3,
    }
}
