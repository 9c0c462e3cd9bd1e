/*
 * Declares the COM handle Office gives an add-in for its loaded ribbon. The add-in calls it to
 * make Office query its ribbon callbacks again, so the controls show new state.
 */
namespace Microsoft.Office.Core
{
    using stdole;

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [ComImport]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    [TypeIdentifier()]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public interface IRibbonUI
    {
        
        /// <summary>
        /// Marks every custom control as stale, so Office reads all of their callbacks again.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Invalidate();
        
        /// <summary>
        /// Refreshes only the control whose id attribute equals ControlID.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void InvalidateControl([In()] [MarshalAs(UnmanagedType.BStr)] string ControlID);
    }
}
