/*
 * Declares managed views of a drawing application's COM automation objects: three interfaces for
 * shape collections and sub-paths, plus the integer enums that their members and related calls
 * take and return. No member has a managed body, so every call goes through the runtime's wrapper
 * around the COM object that implements the interface. IVGShapes produces ShapeRange values
 * through All and FindShapes, which a caller can then group, combine, resize or select, while
 * IVGSubPath edits one path through its append calls, Closed and PutCurveInfo. Enum values cross
 * the boundary as plain integers, so each number must stay equal to the one the automation library
 * uses.
 */
namespace Corel.Interop.VGCore {
    
    /// <summary>
    /// ComImport means the runtime never builds its own implementation of this interface; it
    /// obtains it from a COM object by querying for the GUID below. TypeIdentifier makes the
    /// runtime treat this declaration and any other one with the same GUID as one type, so an
    /// object typed by another assembly's copy can be passed here. Calls go through the COM vtable,
    /// so reordering or inserting members changes which native method each call reaches.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("B058005E-9AA4-44FD-9547-4F91EB757AC4")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IVGShapeRange : System.Collections.IEnumerable {
        //
        // Summary:
        //     Retrieves a Shape object from the ShapeRange collection.
        //
        // Parameters:
        //   IndexOrName:
        //     Name of the Shape object: A string. Index number: A long.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Shape.
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        Shape this[[System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)] object IndexOrName] {
            // DispId 0 is the COM default member, which lets late-bound callers index the range
            // without naming a property. The object parameter is marshaled as a VARIANT, so the C#
            // value chooses the lookup: range[2] boxes an int and sends a numeric index, while
            // range["Logo"] sends a string and looks the shape up by that name.
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        /// <summary>
        /// DispId -4 is the standard COM identifier for a collection's enumerator. The custom
        /// marshaler wraps the IEnumVARIANT the object returns in a managed IEnumerator, which is
        /// what lets foreach walk a range. Items arrive as object, so a loop needs a cast or a
        /// typed loop variable to reach Shape members.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, Cus" +
            "tomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3" +
            "a")]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        System.Collections.IEnumerator GetEnumerator();
        //
        // Summary:
        //     Returns the number of members in the collection.
        [System.Runtime.InteropServices.DispIdAttribute(1610743812)]
        int Count {
            // Each read of Count is a separate COM call. A for loop that tests Count on every pass
            // asks the object again each time, so read it once into a local when pairing it with
            // the indexer.
            [System.Runtime.InteropServices.DispIdAttribute(1610743812)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        //
        // Summary:
        //     Adds a new Shape object to the ShapeRange collection.
        //
        // Parameters:
        //   Shape:
        //     Shape to add.
        [System.Runtime.InteropServices.DispIdAttribute(1610743813)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Add([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)] Shape Shape);
        //
        // Summary:
        //     Adds the shape range to the user selection.
        [System.Runtime.InteropServices.DispIdAttribute(1610743816)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AddToSelection();
        //
        // Summary:
        //     Converts shape to curves.
        [System.Runtime.InteropServices.DispIdAttribute(1610743817)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ConvertToCurves();
        //
        // Summary:
        //     Groups shapes.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Shape.
        [System.Runtime.InteropServices.DispIdAttribute(1610743827)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        Shape Group();
        //
        // Summary:
        //     Gets or sets the width of the shape range.
        [System.Runtime.InteropServices.DispIdAttribute(1610743846)]
        double SizeWidth {
            // Width and height are separate properties, so reading or changing both costs two COM
            // calls. The value travels as a plain double with no unit conversion on the managed
            // side.
            [System.Runtime.InteropServices.DispIdAttribute(1610743846)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            // The same DispId serves both get and set; COM tells them apart by the property-get
            // and property-put invoke flags, not by the identifier.
            [System.Runtime.InteropServices.DispIdAttribute(1610743846)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        //
        // Summary:
        //     Gets or sets the height of the shape range.
        [System.Runtime.InteropServices.DispIdAttribute(1610743848)]
        double SizeHeight {
            // Works like SizeWidth: one COM call per read, returning a double.
            [System.Runtime.InteropServices.DispIdAttribute(1610743848)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            // A set sends one double inward, as the In attribute marks. Changing width and height
            // together therefore means two separate writes, in whatever order the caller makes
            // them.
            [System.Runtime.InteropServices.DispIdAttribute(1610743848)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        //
        // Summary:
        //     Adds the shape range to a PowerClip container.
        //
        // Parameters:
        //   Shape:
        //     The PowerClip container.
        //
        //   CenterInContainer:
        //     Whether the contents are centered in the container.
        [System.Runtime.InteropServices.DispIdAttribute(1610743854)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AddToPowerClip([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)] Shape Shape, [System.Runtime.InteropServices.InAttribute()] cdrTriState CenterInContainer = Corel.Interop.VGCore.cdrTriState.cdrUndefined);
        //
        // Summary:
        //     Combines shapes into a single curve shape.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Shape.
        [System.Runtime.InteropServices.DispIdAttribute(1610743860)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        Shape Combine();

        /// <summary>
        /// This member has no summary, so its DispId and its place in the interface are all that
        /// bind it. Both must stay as declared for the call to keep reaching the same native
        /// method.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743870)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void CreateSelection();
        //
        // Summary:
        //     Ungroups shapes.
        [System.Runtime.InteropServices.DispIdAttribute(1610743890)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Ungroup();
    }
    
    /// <summary>
    /// Follows the same import pattern as IVGShapeRange but has its own GUID. Its indexer and Count
    /// use the same DispIds, 0 and 1610743812, as the range's versions, so late-bound code can
    /// index or count either collection the same way. ShapeRange results come from All, for every
    /// member, or from FindShapes, for a filtered set.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("B058005F-9AA4-44FD-9547-4F91EB757AC4")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IVGShapes : System.Collections.IEnumerable {
        //
        // Summary:
        //     Finds the Shape object in the Shapes collection either by position or name.
        //
        // Parameters:
        //   IndexOrName:
        //     Name of the Shape object. String. Index number. Long.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Shape.
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        Shape this[[System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)] object IndexOrName] {
            // Performs the same VARIANT-typed lookup as the range's indexer: an int selects by
            // position and a string selects by name.
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        //
        // Summary:
        //     Returns the number of members in the collection.
        [System.Runtime.InteropServices.DispIdAttribute(1610743812)]
        int Count {
            // Reads the member count from the COM object on every access. Store it in a local
            // before a loop that walks the collection with the indexer.
            [System.Runtime.InteropServices.DispIdAttribute(1610743812)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        //
        // Summary:
        //     Creates and returns a ShapeRange containing all Shape objects in the Shapes
        //     collection.
        //
        // Returns:
        //     A Corel.Interop.VGCore.ShapeRange containing all the shapes in the specified
        //     Shapes collection.
        [System.Runtime.InteropServices.DispIdAttribute(1610743814)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        ShapeRange All();

        /// <summary>
        /// Every parameter can be left out at the call site. An omitted Type passes cdrNoShape (0)
        /// and an omitted Recursive passes true, while Name and Query travel as BSTRs. For example,
        /// FindShapes(Type: cdrShapeType.cdrTextShape) sends Type 6 with Recursive true. The result
        /// is a ShapeRange, the same type that All returns.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743817)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        ShapeRange FindShapes([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.DefaultParameterValueAttribute(cdrShapeType.cdrNoShape)] cdrShapeType Type, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.DefaultParameterValueAttribute(true)] bool Recursive, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string Query);
    }

    /// <summary>
    /// Unlike the two collection interfaces, this one does not extend IEnumerable. A subpath's
    /// nodes and segments come back as separate Nodes and Segments objects. Its geometry is changed
    /// piece by piece through AppendLineSegment and AppendCurveSegment2, which can add at either
    /// end, or replaced wholesale through PutCurveInfo.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("B058006A-9AA4-44FD-9547-4F91EB757AC4")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IVGSubPath {
        //
        // Summary:
        //     The Nodes object encapsulates a collection of node objects.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Nodes.
        [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
        Nodes Nodes {
            // Each read makes a COM call that returns a Nodes object as an interface pointer. Hold
            // the result in a local when using it several times.
            [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        //
        // Summary:
        //     The Segments object contains all of the segments in the path of the subcurve
        //     object.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Segments.
        [System.Runtime.InteropServices.DispIdAttribute(1610743811)]
        Segments Segments {
            // Segments is read the same way as Nodes. Neither property has a setter, so the path
            // changes only through Closed and the methods below.
            [System.Runtime.InteropServices.DispIdAttribute(1610743811)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        //
        // Summary:
        //     Determines whether the subpath is a closed curve object.
        [System.Runtime.InteropServices.DispIdAttribute(1610743814)]
        bool Closed {
            // With no MarshalAs attribute, bool in a COM interface marshals as VARIANT_BOOL, where
            // -1 is true and 0 is false. The runtime converts in both directions, so callers see
            // ordinary true and false.
            [System.Runtime.InteropServices.DispIdAttribute(1610743814)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            // The setter shares DispId 1610743814 with the getter; the put flag on the COM call is
            // what makes it a write.
            [System.Runtime.InteropServices.DispIdAttribute(1610743814)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }
        //
        // Summary:
        //     Adds a line to the beginning or end of this subpath.
        //
        // Parameters:
        //   x:
        //     Ending x coordinate of the line.
        //
        //   y:
        //     Ending y coordinate of the line.
        //
        //   AppendAtBeginning:
        //     False Adds the line at the end of the subpath; True Adds the line at the beginning
        //     of the subpath. Default is False.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Segment.
        [System.Runtime.InteropServices.DispIdAttribute(1610743830)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        Segment AppendLineSegment([System.Runtime.InteropServices.InAttribute()] double x, [System.Runtime.InteropServices.InAttribute()] double y, [System.Runtime.InteropServices.InAttribute()] bool AppendAtBeginning = false);
        //
        // Summary:
        //     Adds a curve to the beginning or end of this subpath.
        //
        // Parameters:
        //   x:
        //     Ending x coordinate of the curve.
        //
        //   y:
        //     Ending y coordinate of the curve.
        //
        //   StartingControlPointX:
        //     x coordinate of the starting control point.
        //
        //   StartingControlPointY:
        //     y coordinate of the starting control point.
        //
        //   EndingControlPointX:
        //     x coordinate of the ending control point.
        //
        //   EndingControlPointY:
        //     y coordinate of the ending control point.
        //
        //   AppendAtBeginning:
        //     False Appends the new curve to the end of the subpath. True Appends
        //     the new curve to the beginning of the subpath. Default is False.
        //
        // Returns:
        //     A Corel.Interop.VGCore.Segment.
        [System.Runtime.InteropServices.DispIdAttribute(1610743848)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        Segment AppendCurveSegment2([System.Runtime.InteropServices.InAttribute()] double x, [System.Runtime.InteropServices.InAttribute()] double y, [System.Runtime.InteropServices.InAttribute()] double StartingControlPointX, [System.Runtime.InteropServices.InAttribute()] double StartingControlPointY, [System.Runtime.InteropServices.InAttribute()] double EndingControlPointX, [System.Runtime.InteropServices.InAttribute()] double EndingControlPointY, [System.Runtime.InteropServices.InAttribute()] bool AppendAtBeginning = false);
        //
        // Summary:
        //     Replaces the subpath with the given curve elements.
        //
        // Parameters:
        //   Source:
        //     An array of CurveElement objects.
        //
        //   NumElements:
        //     Number of items in Source array.
        //
        // Returns:
        //     A Long to indicate the return value of PutCurveInfo.
        [System.Runtime.InteropServices.DispIdAttribute(1610743851)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int PutCurveInfo([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType=System.Runtime.InteropServices.VarEnum.VT_RECORD)] ref Corel.Interop.VGCore.CurveElement[] Source, [System.Runtime.InteropServices.InAttribute()] int NumElements = -1);
    }

    /// <summary>
    /// Each enum from here on carries TypeIdentifier with the same scope GUID and the enum's full
    /// name, so the runtime treats it as one type with any other declaration that has that pair.
    /// Values cross COM as 32-bit integers and must keep these exact numbers. cdrAlignment runs
    /// from 0 to 6 with no gaps, and cdrNoAlignment is default(cdrAlignment).
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrAlignment")]
    public enum cdrAlignment {
        
        cdrNoAlignment = 0,
        
        cdrLeftAlignment = 1,
        
        cdrRightAlignment = 2,
        
        cdrCenterAlignment = 3,
        
        cdrFullJustifyAlignment = 4,
        
        cdrForceJustifyAlignment = 5,
        
        cdrMixedAlignment = 6,
    }

    /// <summary>
    /// Three levels numbered 0 to 2. A field left unset holds cdrNoAntiAliasing.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrAntiAliasingType")]
    public enum cdrAntiAliasingType {
        
        cdrNoAntiAliasing = 0,
        
        cdrNormalAntiAliasing = 1,
        
        cdrSupersampling = 2,
    }

    /// <summary>
    /// Two members. An unset field of this type holds cdrBlendSteps (0).
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrBlendMode")]
    public enum cdrBlendMode {
        
        cdrBlendSteps = 0,
        
        cdrBlendSpacing = 1,
    }

    /// <summary>
    /// No member has the value 0, so default(cdrColorType), or an unset field, has no name and
    /// Enum.IsDefined returns false for it. The numbers skip values such as 3, 10 and 13, and they
    /// are not declared in value order: 99 comes before 22 and 26.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrColorType")]
    public enum cdrColorType {
        
        cdrColorPantone = 1,
        
        cdrColorCMYK = 2,
        
        cdrColorCMY = 4,
        
        cdrColorRGB = 5,
        
        cdrColorHSB = 6,
        
        cdrColorHLS = 7,
        
        cdrColorBlackAndWhite = 8,
        
        cdrColorGray = 9,
        
        cdrColorYIQ = 11,
        
        cdrColorLab = 12,
        
        cdrColorPantoneHex = 14,
        
        cdrColorRegistration = 20,
        
        cdrColorSpot = 25,
        
        cdrColorMixed = 99,
        
        cdrColorUserInk = 22,
        
        cdrColorMultiChannel = 26,
    }

    /// <summary>
    /// Values span 0 to 8 across ten members, so one number must be shared.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCompressionType")]
    public enum cdrCompressionType {
        
        cdrCompressionNone = 0,
        
        cdrCompressionLZW = 1,
        
        cdrCompressionPackBits = 2,
        
        cdrCompressionHuffman = 3,
        
        cdrCompressionCCITT3_1d = 4,
        
        cdrCompressionCCITT3_2d = 5,
        
        cdrCompressionCCITT4 = 6,
        
        /// <summary>
        /// cdrCompressionRLE_LW and cdrCompressionZIP are both 7. A switch cannot list both as case
        /// labels, and ToString or Enum.GetName on 7 returns only one of the two names, so the
        /// value alone cannot tell them apart.
        /// </summary>
        cdrCompressionRLE_LW = 7,
        
        cdrCompressionZIP = 7,
        
        cdrCompressionJPEG = 8,
    }

    /// <summary>
    /// Six corner kinds numbered 0 to 5 with no gaps. An unset field holds cdrContourCornerBevel.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrContourCornerType")]
    public enum cdrContourCornerType {
        
        cdrContourCornerBevel = 0,
        
        cdrContourCornerOffsetBevel = 1,
        
        cdrContourCornerRound = 2,
        
        cdrContourCornerMiteredBevel = 3,
        
        cdrContourCornerMiteredOffsetBevel = 4,

        cdrContourCornerMiteredRound = 5,
    }

    /// <summary>
    /// Three directions, 0 to 2. The default value is cdrContourInside.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrContourDirection")]
    public enum cdrContourDirection {
        
        cdrContourInside = 0,
        
        cdrContourOutside = 1,

        cdrContourToCenter = 2,
    }

    /// <summary>
    /// Three cap kinds, 0 to 2. The default value is cdrContourButtCap.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrContourEndCapType")]
    public enum cdrContourEndCapType {
        
        cdrContourButtCap = 0,
        
        cdrContourRoundCap = 1,

        cdrContourSquareCap = 2,
    }

    /// <summary>
    /// Three corner kinds, 0 to 2. The default value is cdrCornerTypeRound.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCornerType")]
    public enum cdrCornerType {
        
        cdrCornerTypeRound = 0,
        
        cdrCornerTypeScallop = 1,

        cdrCornerTypeChamfer = 2,
    }

    /// <summary>
    /// Four element kinds numbered 0 to 3. The default value is cdrElementStart.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCurveElementType")]
    public enum cdrCurveElementType {
        
        cdrElementStart = 0,
        
        cdrElementLine = 1,

        cdrElementCurve = 2,
        
        cdrElementControl = 3,
    }

    /// <summary>
    /// Four data kinds, 0 to 3. The default value is cdrDataTypeString.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrDataType")]
    public enum cdrDataType {
        
        cdrDataTypeString = 0,
        
        cdrDataTypeNumber = 1,
        
        cdrDataTypeEvent = 2,

        cdrDataTypeAction = 3,
    }

    /// <summary>
    /// Twenty-one members numbered 0 through 20 with no gaps. Casting any int in that range yields
    /// a named unit, and casting anything outside it does not.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrDimensionLinearUnits")]
    public enum cdrDimensionLinearUnits {
        
        cdrDimensionUnitInX = 0,
        
        cdrDimensionUnitIN = 1,
        
        cdrDimensionUnitInches = 2,
        
        cdrDimensionUnitFtX = 3,
        
        cdrDimensionUnitFT = 4,
        
        cdrDimensionUnitMI = 5,
        
        cdrDimensionUnitMiles = 6,
        
        cdrDimensionUnitYDS = 7,
        
        cdrDimensionUnitYards = 8,
        
        cdrDimensionUnitM = 9,
        
        cdrDimensionUnitMeters = 10,
        
        cdrDimensionUnitKM = 11,
        
        cdrDimensionUnitKilometers = 12,
        
        cdrDimensionUnitCM = 13,
        
        cdrDimensionUnitCentimeters = 14,
        
        cdrDimensionUnitMM = 15,
        
        cdrDimensionUnitMillimeters = 16,
        
        cdrDimensionUnitPicas = 17,
        
        cdrDimensionUnitPoints = 18,
        
        cdrDimensionUnitCiceros = 19,

        cdrDimensionUnitDidots = 20,
    }

    /// <summary>
    /// Three ranges, 0 to 2. An unset field holds cdrAllPages.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrExportRange")]
    public enum cdrExportRange {
        
        cdrAllPages = 0,
        
        cdrCurrentPage = 1,

        cdrSelection = 2,
    }

    /// <summary>
    /// cdrCurrentVersion is 0, and every other member's number equals the digits in its name; for
    /// example, cdrVersion105 is 105. Declaration order is not value order: 1 to 4 follow 13, and
    /// 105 sits between 4 and 14. A test such as v &gt;= cdrVersion12 compares numbers, so
    /// cdrCurrentVersion, at 0, ranks below every numbered version.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFileVersion")]
    public enum cdrFileVersion {
        
        cdrCurrentVersion = 0,
        
        cdrVersion5 = 5,
        
        cdrVersion6 = 6,
        
        cdrVersion7 = 7,
        
        cdrVersion8 = 8,
        
        cdrVersion9 = 9,
        
        cdrVersion10 = 10,
        
        cdrVersion11 = 11,
        
        cdrVersion12 = 12,
        
        cdrVersion13 = 13,
        
        cdrVersion1 = 1,
        
        cdrVersion2 = 2,
        
        cdrVersion3 = 3,
        
        cdrVersion4 = 4,
        
        cdrVersion105 = 105,
        
        cdrVersion14 = 14,
        
        cdrVersion15 = 15,
        
        cdrVersion16 = 16,
        
        cdrVersion17 = 17,
        
        cdrVersion18 = 18,
        
        cdrVersion19 = 19,
        
        cdrVersion20 = 20,
        
        cdrVersion21 = 21,
        
        cdrVersion22 = 22,
        
        cdrVersion23 = 23,
        
        cdrVersion24 = 24,
        
        cdrVersion25 = 25,
        
        cdrVersion26 = 26,

        cdrVersion27 = 27,
    }

    /// <summary>
    /// Two modes, 0 and 1. The default value is cdrFillAlternate.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFillMode")]
    public enum cdrFillMode {
        
        cdrFillAlternate = 0,

        cdrFillWinding = 1,
    }

    /// <summary>
    /// The values are 0, 1, 2, 3, 8, 9 and 10. The numbers 4 to 7 have no name, so casting 5 gives
    /// a value that ToString prints as the digit 5.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFillType")]
    public enum cdrFillType {
        
        cdrNoFill = 0,
        
        cdrUniformFill = 1,
        
        cdrFountainFill = 2,
        
        cdrPostscriptFill = 3,
        
        cdrTextureFill = 8,
        
        cdrPatternFill = 9,

        cdrHatchFill = 10,
    }

    /// <summary>
    /// cdrAutoSense is 0 and is therefore the default. Many names share a number: cdrCPT, cdrCPT9,
    /// cdrCPT10 and cdrCPT11 are all 1808; cdrAI9 and cdrPDF are 1333; cdrDRW and cdrDSF are 1339;
    /// cdrHPGL and cdrPLT are 1281; cdrEPS and cdrPSEncapsulated are 1289. Further pairs appear
    /// below.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFilter")]
    public enum cdrFilter {
        
        cdrAutoSense = 0,
        
        cdr3DMF = 1559,
        
        cdrAI = 1305,
        
        cdrAI9 = 1333,
        
        cdrAT1 = 1303,
        
        cdrAVI = 1536,
        
        cdrBMP = 769,
        
        cdrCAL = 800,
        
        cdrCDR = 1795,
        
        cdrCDT = 1800,
        
        cdrCDX = 1796,
        
        cdrCGM = 1280,
        
        cdrCLK = 1802,
        
        cdrCMX5 = 1794,
        
        cdrCMX6 = 1793,
        
        cdrCPT = 1808,
        
        /// <summary>
        /// Because of these aliases, logging a filter with ToString can print a different name from
        /// the one written in the code, and a switch over cdrFilter can hold only one case label
        /// per number.
        /// </summary>
        cdrCPT10 = 1808,
        
        cdrCPT11 = 1808,
        
        cdrCPT8 = 1799,
        
        cdrCPT9 = 1808,
        
        cdrCPX = 1797,
        
        cdrCUR = 785,
        
        cdrDCS = 801,
        
        cdrDOC = 2068,
        
        cdrDRW = 1339,
        
        cdrDSF = 1339,
        
        cdrDWG = 1328,
        
        cdrDXF = 1296,
        
        cdrEMF = 1300,
        
        cdrEPS = 1289,
        
        cdrEPSPhotoPaint = 804,
        
        cdrEXE = 786,
        
        cdrFH = 1344,
        
        cdrFMV = 1329,
        
        cdrFPX = 806,
        
        cdrGEM = 1284,
        
        cdrGIF = 773,
        
        cdrGIFAnimation = 1558,
        
        cdrHPGL = 1281,
        
        cdrHTML = 1557,
        
        cdrICO = 784,
        
        cdrIMG = 787,
        
        cdrJP2 = 820,
        
        cdrJPC = 821,
        
        cdrJPEG = 774,
        
        cdrJPG2000Import = 818,
        
        cdrMAC = 791,
        
        cdrMacWord5 = 2052,
        
        cdrMET = 1291,
        
        cdrMIF = 2165,
        
        cdrNAP = 1292,
        
        cdrOS2BMP = 792,
        
        cdrPAT = 1801,
        
        cdrPCD = 775,
        
        cdrPCX = 770,
        
        cdrPDF = 1333,
        
        cdrPIC = 1334,
        
        cdrPICT = 1293,
        
        cdrPLT = 1281,
        
        cdrPNG = 802,
        
        cdrPP4 = 789,
        
        cdrPP5 = 803,
        
        cdrPPF = 819,
        
        cdrPPT = 1548,
        
        cdrPSD = 788,
        
        cdrPSEncapsulated = 1289,
        
        cdrPSInterpreted = 1290,
        
        cdrQTM = 1542,
        
        cdrQTVR = 1560,
        
        cdrQuattroPro = 2067,
        
        cdrRIFF = 807,
        
        cdrRTF = 2053,
        
        cdrSAM = 2063,
        
        cdrSCT = 776,
        
        cdrSHW = 1806,
        
        cdrSVG = 1345,
        
        cdrSVGZ = 1347,
        
        cdrSWF = 1343,
        
        cdrTGA = 771,
        
        cdrTIFF = 772,
        
        cdrTTF = 1302,
        
        cdrTXT = 2048,
        
        cdrVSD = 1315,
        
        cdrWI = 793,
        
        cdrWKS = 2066,
        
        cdrWMF = 1294,
        
        cdrWord2 = 2050,
        
        cdrWord55 = 2051,
        
        cdrWord95 = 2049,
        
        /// <summary>
        /// cdrWord2000 repeats cdrDOC's 2068. Likewise cdrWP9 and cdrWPD share 2055, cdrWS2000 and
        /// cdrWSD share 2061, and cdrWI and cdrWVL share 793.
        /// </summary>
        cdrWord2000 = 2068,
        
        cdrWP4 = 2058,
        
        cdrWP50 = 2057,
        
        cdrWP51 = 2056,
        
        cdrWP9 = 2055,
        
        cdrWPD = 2055,
        
        cdrWPG = 1287,
        
        cdrWPM = 2166,
        
        cdrWS4 = 2164,
        
        cdrWS6 = 2163,
        
        cdrWS7 = 2060,
        
        cdrWS2000 = 2061,
        
        cdrWSD = 2061,
        
        cdrWSW = 2059,
        
        cdrWVL = 793,
        
        cdrXCF = 816,
        
        cdrXLS = 2064,
        
        cdrXPM = 809,
        
        cdrXY = 2062,
        
        cdrCSL = 1810,
        
        cdrDES = 1805,
        
        cdrPSP = 822,
        
        cdrRAW = 823,
        
        cdrCGZ = 2315,
        
        cdrCMX64 = 1811,
        
        cdrPUB = 1349,
        
        cdrHEIF = 824,

        cdrWEBP = 825,
    }

    /// <summary>
    /// There is no zero member, so an unset field is unnamed. cdrFlipBoth is 3, the bitwise OR of
    /// cdrFlipHorizontal (1) and cdrFlipVertical (2); OR-ing those two therefore yields cdrFlipBoth
    /// even though the enum has no Flags attribute.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFlipAxes")]
    public enum cdrFlipAxes {
        
        cdrFlipHorizontal = 1,
        
        cdrFlipVertical = 2,

        cdrFlipBoth = 3,
    }

    /// <summary>
    /// Eight members numbered 0 to 7 with no gaps. The default value is cdrNoFontLine.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFontLine")]
    public enum cdrFontLine {
        
        cdrNoFontLine = 0,
        
        cdrSingleThinFontLine = 1,
        
        cdrSingleThinWordFontLine = 2,
        
        cdrSingleThickFontLine = 3,
        
        cdrSingleThickWordFontLine = 4,
        
        cdrDoubleThinFontLine = 5,
        
        cdrDoubleThinWordFontLine = 6,

        cdrMixedFontLine = 7,
    }

    /// <summary>
    /// Every value from 0 to 10 is named, but not in order: 1 and 3 are declared last, after 10.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrImageType")]
    public enum cdrImageType {
        
        cdrBlackAndWhiteImage = 0,
        
        cdrGrayscaleImage = 2,
        
        cdrRGBColorImage = 4,
        
        cdrCMYKColorImage = 5,
        
        cdrDuotoneImage = 6,
        
        cdrLABImage = 7,

        cdrCMYKMultiChannelImage = 8,
        
        cdrRGBMultiChannelImage = 9,

        cdrSpotMultiChannelImage = 10,

        cdr16ColorsImage = 1,

        cdrPalettedImage = 3,
    }

    /// <summary>
    /// Four members, 0 to 3. The default value is cdrCuspNode.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrNodeType")]
    public enum cdrNodeType {
        
        cdrCuspNode = 0,
        
        cdrSmoothNode = 1,
        
        cdrSymmetricalNode = 2,

        cdrMixedNodes = 3,
    }

    /// <summary>
    /// Three members, 0 to 2. The default value is cdrNoOutline.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrOutlineType")]
    public enum cdrOutlineType {
        
        cdrNoOutline = 0,
        
        cdrOutline = 1,

        cdrEnhancedOutline = 2,
    }

    /// <summary>
    /// Two members. An unset field holds cdrPortrait (0).
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrPageOrientation")]
    public enum cdrPageOrientation {
        
        cdrPortrait = 0,

        cdrLandscape = 1,
    }

    /// <summary>
    /// Members are numbered 1 to 9 with no 0, so default(cdrReferencePoint) is unnamed and must be
    /// set before use. The numbering runs from the top right across the top, down the left, along
    /// the bottom, up the right, and ends with cdrCenter at 9.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrReferencePoint")]
    public enum cdrReferencePoint {

        cdrTopRight = 1,

        cdrTopMiddle = 2,

        cdrTopLeft = 3,

        cdrMiddleLeft = 4,

        cdrBottomLeft = 5,

        cdrBottomMiddle = 6,

        cdrBottomRight = 7,

        cdrMiddleRight = 8,

        cdrCenter = 9,
    }

    /// <summary>
    /// Three offset kinds, 0 to 2. The default value is cdrAbsoluteSegmentOffset.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrSegmentOffsetType")]
    public enum cdrSegmentOffsetType {
        
        cdrAbsoluteSegmentOffset = 0,
        
        cdrRelativeSegmentOffset = 1,

        cdrParamSegmentOffset = 2,
    }

    /// <summary>
    /// Three members, 0 to 2. The default value is cdrLineSegment.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrSegmentType")]
    public enum cdrSegmentType {
        
        cdrLineSegment = 0,
        
        cdrCurveSegment = 1,

        cdrMixedSegments = 2,
    }

    /// <summary>
    /// Twenty-eight members numbered 0 through 27 with no gaps. cdrNoShape (0) is also the value
    /// FindShapes sends when its Type argument is left out.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrShapeType")]
    public enum cdrShapeType {
        
        cdrNoShape = 0,
        
        cdrRectangleShape = 1,
        
        cdrEllipseShape = 2,
        
        cdrCurveShape = 3,
        
        cdrPolygonShape = 4,
        
        cdrBitmapShape = 5,
        
        cdrTextShape = 6,
        
        cdrGroupShape = 7,
        
        cdrSelectionShape = 8,
        
        cdrGuidelineShape = 9,
        
        cdrBlendGroupShape = 10,
        
        cdrExtrudeGroupShape = 11,
        
        cdrOLEObjectShape = 12,
        
        cdrContourGroupShape = 13,
        
        cdrLinearDimensionShape = 14,
        
        cdrBevelGroupShape = 15,
        
        cdrDropShadowGroupShape = 16,

        cdr3DObjectShape = 17,

        cdrArtisticMediaGroupShape = 18,

        cdrConnectorShape = 19,

        cdrMeshFillShape = 20,

        cdrCustomShape = 21,

        cdrCustomEffectGroupShape = 22,

        cdrSymbolShape = 23,

        cdrHTMLFormObjectShape = 24,

        cdrHTMLActiveObjectShape = 25,

        cdrPerfectShape = 26,

        cdrEPSShape = 27,
    }

    /// <summary>
    /// This is the only enum here with a negative member: cdrCharSetMixed is -1. The other values
    /// are scattered between 0 and 255, such as 77, 128 to 130, 136 and 161 to 163, and no two
    /// members share a number.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrTextCharSet")]
    public enum cdrTextCharSet {
        
        cdrCharSetMixed = -1,
        
        cdrCharSetANSI = 0,
        
        cdrCharSetDefault = 1,
        
        cdrCharSetSymbol = 2,
        
        cdrCharSetShiftJIS = 128,
        
        cdrCharSetHangul = 129,
        
        cdrCharSetChineseBig5 = 136,
        
        cdrCharSetOEM = 255,
        
        cdrCharSetJohab = 130,
        
        cdrCharSetHebrew = 177,
        
        cdrCharSetArabic = 178,
        
        cdrCharSetGreek = 161,
        
        cdrCharSetTurkish = 162,
        
        cdrCharSetVietnamese = 163,
        
        cdrCharSetThai = 222,
        
        cdrCharSetEastEurope = 238,
        
        cdrCharSetRussian = 204,
        
        cdrCharSetMac = 77,

        cdrCharSetBaltic = 186,
    }
}
