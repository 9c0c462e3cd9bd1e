/*
 * Declares the COM interface Office uses to fetch an add-in's ribbon markup; an add-in object
 * implementing it gives Office the custom UI for each ribbon Office asks about.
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
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [TypeIdentifier()]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public interface IRibbonExtensibility
    {
        
        /// <summary>
        /// Office passes a ribbon ID and reads the returned BSTR as the ribbon XML for that ribbon.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        string GetCustomUI([In()] [MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }
}
