/*
 * Declares the Office collection of custom XML parts attached to a document. Managed code can add
 * a part from an XML string and walk the existing parts with foreach. Each call is dispatched
 * through COM to the hosting Office application. The TypeIdentifier attribute lets the runtime
 * treat this interface as the same type as the interface with the same GUID in other assemblies.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Collections;

    using System.Collections.Generic;
    using System.Reflection;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Security.Permissions;

    using stdole;
    using Microsoft.Office.Interop.Excel;

    using UCOMIEnumConnections = System.Runtime.InteropServices.ComTypes.IEnumConnections;
    using UCOMITypeInfo = System.Runtime.InteropServices.ComTypes.ITypeInfo;
    using UCOMITypeLib = System.Runtime.InteropServices.ComTypes.ITypeLib;
    using System.Runtime.InteropServices.ComTypes;

    #pragma warning disable 1591

    [ComImport]
    [DefaultMember("Item")]
    [Guid("000CDB09-0000-0000-C000-000000000046")]
    [TypeIdentifier()]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1039:ListsAreStronglyTyped", Justification = "Interop type suppression")]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type suppression")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type suppression")]
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Object", Justification = "Interop type suppression")]
    [SuppressMessage("Microsoft.Usage", "CA2226:OperatorOverloadsHaveNamedAlternates", Justification = "Interop type suppression")]
    public interface _CustomXMLParts : _IMsoDispObj, IEnumerable
    {

        /// <summary>
        /// Creates a part and returns it. XML may be omitted, and SchemaCollection travels as a
        /// VARIANT, so when C# code leaves it out it passes Type.Missing.
        /// </summary>
        [DispId(1610809347)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CustomXMLPart Add(
            [In] [MarshalAs(UnmanagedType.BStr)] [Optional] [DefaultParameterValue("")] string XML,
            [In] [MarshalAs(UnmanagedType.Struct)] [Optional] Object SchemaCollection);

        /// <summary>
        /// DispId -4 is the standard COM new-enum slot. The custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator, which is what lets foreach walk the collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(-4)]
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Enumerator", Justification = "Interop type suppression")]
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "return", Justification = "Interop type suppression")]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", MarshalCookie = "")]
        IEnumerator GetEnumerator();
    }
}
