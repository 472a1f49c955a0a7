internal partial class Module1
{
    /// <summary>
    /// Returns the first argument unchanged; the second is ignored.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.gl* ReturnFirstGlPointer(std.gl* c, std.gl* ignored) 
    {
        return c;
    }
    
    /// <summary>
    /// Identity helper that hands back the pointer it receives without reading through it, so a
    /// null argument comes back as null. The other Return... helpers below that take one pointer
    /// behave the same way.
    /// </summary>
    internal static unsafe std.gl* ReturnGlPointer(std.gl* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.bw** ReturnBwPointerPointer(std.bw** _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// The pointer c must be readable, because its first 8 bytes are always loaded; only the value
    /// stored there is tested against zero.
    /// </summary>
    internal static unsafe void ReleaseJpIfNotNull(std.jp* c) 
    {
        // The stored 64-bit value is reinterpreted as an unsigned handle. For example, a stored 0
        // skips eik entirely, and any nonzero value is passed to it unchanged.
        ulong pointer = (ulong)(*(long*)c);
        if (pointer != 0UL)
        {
            eik(pointer);
        }
    }
    
    /// <summary>
    /// eps runs only when the requested capacity is larger than what epv reports for c, and it runs
    /// before ept. ept runs in every case. For example, if epv returns 10, a request of 16 calls
    /// eps and then ept(c, 16), while a request of 8 calls only ept(c, 8).
    /// </summary>
    internal static unsafe void ReserveEwCapacity(std.ew* c, ulong _Newcapacity) 
    {
        if (_Newcapacity > epv(c))
        {
            eps();
        }
        ept(c, _Newcapacity);
    }
    
    internal static unsafe std._Container_base0* GetNullContainerBase(std._Iterator_base0* c) 
    {
        return null;
    }
    
    /// <summary>
    /// The result is one more than hqx applied to _Value minus one. The subtraction is ulong
    /// arithmetic, so in an unchecked context a _Value of 0 becomes ulong.MaxValue before it
    /// reaches hqx.
    /// </summary>
    internal static uint NextPowerOfTwoBitCount(ulong _Value) 
    {
        return hqx(_Value - 1UL) + 1U;
    }
    
    /// <summary>
    /// A bitwise OR of the two flag sets. Bits set in both inputs appear once, so 1 | 1 gives 1 and
    /// 1 | 2 gives 3.
    /// </summary>
    internal static RenderInterface.EffectFlags CombineEffectFlags(RenderInterface.EffectFlags lhs, RenderInterface.EffectFlags rhs) 
    {
        return lhs | rhs;
    }
    
    /// <summary>
    /// Writes the combined flags back through lhs and returns the same pointer, so calls can be
    /// chained. lhs must point to writable memory because it is both read and written.
    /// </summary>
    internal static unsafe RenderInterface.EffectFlags* OrAssignEffectFlags(RenderInterface.EffectFlags* lhs, RenderInterface.EffectFlags rhs) 
    {
        *lhs = *lhs | rhs;
        return lhs;
    }
    
    /// <summary>
    /// Same OR combination as CombineEffectFlags, applied to DebugOptions values.
    /// </summary>
    internal static RenderInterface.DebugOptions CombineDebugOptions(RenderInterface.DebugOptions lhs, RenderInterface.DebugOptions rhs) 
    {
        return lhs | rhs;
    }
    
    /// <summary>
    /// In-place variant: *lhs is replaced by the OR of its old value and rhs, and lhs itself is
    /// returned.
    /// </summary>
    internal static unsafe RenderInterface.DebugOptions* OrAssignDebugOptions(RenderInterface.DebugOptions* lhs, RenderInterface.DebugOptions rhs) 
    {
        *lhs = *lhs | rhs;
        return lhs;
    }
    
    /// <summary>
    /// Plain OR of two EngineTypeFlags values. No in-place variant appears for this type.
    /// </summary>
    internal static RenderInterface.EngineTypeFlags CombineEngineTypeFlags(RenderInterface.EngineTypeFlags lhs, RenderInterface.EngineTypeFlags rhs) 
    {
        return lhs | rhs;
    }
    
    internal static RenderInterface.VisualObjectTypes CombineVisualObjectTypes(RenderInterface.VisualObjectTypes lhs, RenderInterface.VisualObjectTypes rhs) 
    {
        return lhs | rhs;
    }
    
    /// <summary>
    /// Updates *lhs in place and returns lhs. For example, an old value of 4 ORed with 1 leaves 5
    /// stored.
    /// </summary>
    internal static unsafe RenderInterface.VisualObjectTypes* OrAssignVisualObjectTypes(RenderInterface.VisualObjectTypes* lhs, RenderInterface.VisualObjectTypes rhs) 
    {
        *lhs = *lhs | rhs;
        return lhs;
    }
    
    /// <summary>
    /// Only the first 4 bytes of the result are read, as an int. The method is true only when that
    /// int is zero, and the bool crosses to native code as a single byte.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsInitializationSucceeded(RenderInterface.IRenderEngine.InitializationResult* c) 
    {
        return *(int*)c == 0;
    }
    
    /// <summary>
    /// The same address is reinterpreted as a pb pointer with no offset applied, then handed to
    /// eyb.
    /// </summary>
    internal static unsafe void DisposeLineHandler(Brimeto.Technology.ModelViewerCore.InteropDx.Native.LineHandler* c) 
    {
        eyb((Brimeto.Technology.ModelViewerCore.InteropDx.Native.pb*)c);
    }
    
    /// <summary>
    /// Same pattern as DisposeLineHandler: the handler address is passed to eyf as a pc pointer
    /// without adjustment.
    /// </summary>
    internal static unsafe void DisposeTexturedBillboardHandler(Brimeto.Technology.ModelViewerCore.InteropDx.Native.TexturedBillboardHandler* c) 
    {
        eyf((Brimeto.Technology.ModelViewerCore.InteropDx.Native.pc*)c);
    }
    
    /// <summary>
    /// Every textureID except uint.MaxValue yields 315, and only uint.MaxValue yields 59. Since 315
    /// equals 59 | 256, the two results differ by exactly one extra bit (0x100).
    /// </summary>
    internal static RenderInterface.EffectFlags GetTextureEffectFlags(uint textureID) 
    {
        RenderInterface.EffectFlags flags = (RenderInterface.EffectFlags)59u;
        if (textureID != uint.MaxValue)
        {
            flags = (RenderInterface.EffectFlags)315u;
        }
        return flags;
    }
    
    /// <summary>
    /// Reads the first int of the EntityProperties block and is true only when it equals 5.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsEntityStateFive(Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* c) 
    {
        return *(int*)c == 5;
    }
    
    /// <summary>
    /// Tests the state int at offset 0 against the same six values that IsActiveState uses, so
    /// IsActiveEntityState(c) agrees with IsActiveState(GetEntityState(c)). If either list changes,
    /// the other must change with it.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsActiveEntityState(Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* c) 
    {
        switch (*(int*)c)
        {
            case 2:
            case 3:
            case 9:
            case 10:
            case 12:
            case 13:
                return true;
            default:
                return false;
        }
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsActiveState(int state) 
    {
        // For example, state 9 returns true and state 11 falls to default and returns false.
        // Negative values are never in the list, so they also return false.
        switch (state)
        {
            case 2:
            case 3:
            case 9:
            case 10:
            case 12:
            case 13:
                return true;
            default:
                return false;
        }
    }
    
    /// <summary>
    /// The state is the int stored at offset 0 of EntityProperties, the same field the Is...State
    /// helpers read.
    /// </summary>
    internal static unsafe int GetEntityState(Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* c) 
    {
        return *(int*)c;
    }
    
    /// <summary>
    /// Overwrites only the first 4 bytes of the block. The rest of EntityProperties is left
    /// untouched, and the value is not checked against any list.
    /// </summary>
    internal static unsafe void SetEntityState(Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* c, int state) 
    {
        *(int*)c = state;
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsTerminalState(int state) 
    {
        // States 9 and 10 appear here and also in the active list, so one entity can satisfy both
        // IsActiveState and IsTerminalState. For example, state 4 is terminal but not active.
        switch (state)
        {
            case 4:
            case 8:
            case 9:
            case 10:
                return true;
            default:
                return false;
        }
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsTerminalEntityState(Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* c) 
    {
        // The int at offset 0 is copied to a local before the switch, giving the same result as
        // IsTerminalState(GetEntityState(c)).
        int state = *(int*)c;
        switch (state)
        {
            case 4:
            case 8:
            case 9:
            case 10:
                return true;
            default:
                return false;
        }
    }
    
    /// <summary>
    /// Runs htx on the camera first, then frees its 968 bytes only when bit 0 of deleteFlags is set. When
    /// that bit is clear, the memory stays allocated and the caller still owns it. The pointer is
    /// returned either way, so after a delete the returned value is no longer usable.
    /// </summary>
    internal static unsafe void* DestroyViewCamera(Brimeto.Technology.ModelViewerCore.InteropDx.Native.ViewCamera* c, uint deleteFlags) 
    {
        htx(c);
        // Only the lowest bit is tested, so other bits have no effect here. For example, a
        // deleteFlags of 3 frees the block while 2 does not.
        if ((deleteFlags & 1U) != 0U)
        {
            delete((void*)c, 968UL);
        }
        return c;
    }
    
    /// <summary>
    /// Follows the same teardown order as DestroyViewCamera: evc runs first, and the 480-byte block
    /// is freed only when bit 0 of deleteFlags is set. The size passed to delete must match the allocation
    /// size.
    /// </summary>
    internal static unsafe void* DestroyGraphicsManager(Brimeto.Technology.ModelViewerCore.InteropDx.Native.GraphicsManager* c, uint deleteFlags) 
    {
        evc(c);
        // Bit 0 alone decides the free, exactly as in DestroyViewCamera. For example, 1 frees the
        // block and 0 leaves it allocated after evc has run.
        if ((deleteFlags & 1U) != 0U)
        {
            delete((void*)c, 480UL);
        }
        return c;
    }
    
    /// <summary>
    /// The same address is treated as an os, so releasing a ca goes through ReleaseOs and fhp.
    /// </summary>
    internal static unsafe void ReleaseCa(std.ca* c) 
    {
        ReleaseOs((std.os*)c);
    }
    
    /// <summary>
    /// Identical in effect to ReleasePh, since both end in fkn on the same address.
    /// </summary>
    internal static unsafe void ReleaseOd(std.od* c) 
    {
        fkn((std.ph*)c);
    }
    
    /// <summary>
    /// Identical in effect to ReleasePg, since both end in fkl.
    /// </summary>
    internal static unsafe void ReleaseOe(std.oe* c) 
    {
        fkl((std.pg*)c);
    }
    
    /// <summary>
    /// Forwards to ReleaseOu, which passes the address to fgy twice under two types.
    /// </summary>
    internal static unsafe void ReleaseOf(std.of* c) 
    {
        ReleaseOu((std.ou*)c);
    }
    
    /// <summary>
    /// Identical in effect to ReleasePd, since both call fkd.
    /// </summary>
    internal static unsafe void ReleaseOh(std.oh* c) 
    {
        fkd((std.pd*)c);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreDfEqual(std.df* _Left, std.df* _Right) 
    {
        return fpm(_Left, _Right);
    }
    
    internal static unsafe void AssignOiTexture(std.oi* c, RenderInterface.Texture* e) 
    {
        feh(c, e);
    }
    
    internal static unsafe byte* GetBytePointer(byte** _It) 
    {
        return *_It;
    }
    
    /// <summary>
    /// Each argument points to a stored byte pointer, and both stored values are read as 64-bit
    /// integers and subtracted. For example, a first of 0x1000 and a last of 0x1010 give 16. The
    /// result is negative when _Last precedes _First.
    /// </summary>
    internal static unsafe long ComputeByteDistance(byte** _First, byte** _Last) 
    {
        return *(long*)_Last - *(long*)_First;
    }
    
    internal static unsafe byte* OffsetNgPointer(std.ng* _It, long _Off) 
    {
        return *(byte**)_It;
    }
    
    /// <summary>
    /// The six double pointers are passed to feo unchanged and in the same order.
    /// </summary>
    internal static unsafe void InitializeOjValues(std.oj* c, double* e, double* g, double* h, double* i, double* j, double* l) 
    {
        feo(c, e, g, h, i, j, l);
    }
    
    internal static unsafe std.ok* ReturnOk(std.ok* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.oj* ReturnOj(std.oj* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// The mesh fields go to feu as pointers in the order received, so any caller must keep the
    /// argument order of feu.
    /// </summary>
    internal static unsafe void InitializeOlMesh(std.ol* c, uint* e, RenderInterface.EffectFlags* g, RenderInterface.Material* h, std.ok* i, std.oj* j, RenderInterface.Topology* l) 
    {
        feu(c, e, g, h, i, j, l);
    }
    
    internal static unsafe void AssignOmItem(std.om* c, std.df* e) 
    {
        few(c, e);
    }
    
    internal static unsafe void AssignBwValue(std.bw* c, int* e) 
    {
        fey(c, e);
    }
    
    internal static unsafe std.bz* ReturnBz(std.bz* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// Besides c and the item, fez also receives the first 8 bytes of c read as a long. That is the
    /// value CopyOoToPk would copy.
    /// </summary>
    internal static unsafe void AssignOoItem(std.oo* c, std.df* e) 
    {
        fez(c, *(long*)c, e);
    }
    
    /// <summary>
    /// Copies one 8-byte word, so nl afterwards holds the same stored pointer as nh. The
    /// destination is returned for chaining.
    /// </summary>
    internal static unsafe std.nl* CopyNlFromNh(std.nl* c, std.nh* _It) 
    {
        *(long*)c = *(long*)_It;
        return c;
    }
    
    internal static unsafe void InsertMwEntity(std.mw* c, SolreLio.EntityIndex_t* e, uint* g) 
    {
        ffi(c, e, g);
    }
    
    internal static unsafe std.mw* ReturnMw(std.mw* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe void InsertOiIndex(std.oi* c, uint* e, std.my* g) 
    {
        ffk(c, e, g);
    }
    
    internal static unsafe void AssignOiIndex(std.oi* c, uint* e, std.my* g) 
    {
        ffm(c, e, g);
    }
    
    /// <summary>
    /// Uses ffn, a different routine from PushBwValue (fjf) and AppendBwUInt (fjg), even though all
    /// three take a bw and a uint pointer.
    /// </summary>
    internal static unsafe void AppendBwValue(std.bw* c, uint* e) 
    {
        ffn(c, e);
    }
    
    internal static unsafe void InsertOiTexture(std.oi* c, RenderInterface.Texture* e) 
    {
        ffw(c, e);
    }
    
    /// <summary>
    /// True exactly when fck reports false for _Other.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsOdNotEmpty(std.od* _Other, void* __unnamed001) 
    {
        return !fck(_Other);
    }
    
    /// <summary>
    /// The four vector2 pointers and the two vector3 pointers reach fgc in the order received.
    /// </summary>
    internal static unsafe void InitializeOwVertices(std.ow* c, RenderInterface.vector2_t* e, RenderInterface.vector2_t* g, RenderInterface.vector2_t* h, RenderInterface.vector2_t* i, RenderInterface.vector3_t* j, RenderInterface.vector3_t* l) 
    {
        fgc(c, e, g, h, i, j, l);
    }
    
    internal static unsafe std.ow* ReturnOw(std.ow* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe void InitializeEaPrimitive(std.ea* c, uint* e, RenderInterface.EffectFlags* g, double* h, int* i, uint* j, std.ow* l) 
    {
        fgh(c, e, g, h, i, j, l);
    }
    
    internal static unsafe void InitializeOxRange(std.ox* c, RenderInterface.vector2_t* e, RenderInterface.vector2_t* g) 
    {
        fgj(c, e, g);
    }
    
    internal static unsafe std.ox* ReturnOx(std.ox* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// All ten arguments go to fgn unchanged. Callers must match the order, because several
    /// adjacent parameters share a type (two vector4 pointers), so swapping them would not be
    /// caught.
    /// </summary>
    internal static unsafe void InitializeOyMaterialMesh(std.oy* c, uint* e, RenderInterface.EffectFlags* g, RenderInterface.vector4_t* h, RenderInterface.vector4_t* i, ushort* j, RenderInterface.vector3_t* l, double* r, int* s, std.ox* t) 
    {
        fgn(c, e, g, h, i, j, l, r, s, t);
    }
    
    internal static unsafe void InitializeOzBounds(std.oz* c, RenderInterface.vector3_t* e, RenderInterface.vector3_t* g) 
    {
        fgp(c, e, g);
    }
    
    internal static unsafe std.oz* ReturnOz(std.oz* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// Arguments are forwarded to fgr unchanged. The two vector4 pointers are adjacent and easy to
    /// swap.
    /// </summary>
    internal static unsafe void InitializeDzGeometry(std.dz* c, uint* e, RenderInterface.EffectFlags* g, RenderInterface.vector4_t* h, RenderInterface.vector4_t* i, ushort* j, uint* l, std.oz* r) 
    {
        fgr(c, e, g, h, i, j, l, r);
    }
    
    /// <summary>
    /// r is a pointer to a Point pointer, so fgv receives where the point array address is stored,
    /// not the array itself.
    /// </summary>
    internal static unsafe void InitializePaPoints(std.pa* c, uint* e, RenderInterface.EffectFlags* g, int* h, RenderInterface.vector3_t* i, RenderInterface.vector3_t* j, int* l, RenderInterface.Point** r) 
    {
        fgv(c, e, g, h, i, j, l, r);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool TryGetLineHandler(Brimeto.Technology.ModelViewerCore.InteropDx.Native.pb* c, RenderInterface.Lines3D* g) 
    {
        return false;
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool TryGetBillboardHandler(Brimeto.Technology.ModelViewerCore.InteropDx.Native.pc* c, RenderInterface.Billboards* g) 
    {
        return false;
    }
    
    internal static unsafe void ReleasePd(std.pd* c) 
    {
        fkd(c);
    }
    
    /// <summary>
    /// Reads the 8-byte address held in c and adds 32 bytes. For example, a stored 0x2000 yields
    /// 0x2020. Nothing is checked, so a zero stored value yields 0x20.
    /// </summary>
    internal static unsafe std.og* GetPeDataPointer(std.pe* c) 
    {
        return (std.og*)(*(long*)c + 32L);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPfNotEqual(std.pf* c, std.pf* _Right) 
    {
        return *(long*)c != *(long*)_Right;
    }
    
    /// <summary>
    /// Hands c to fke as an rz pointer and then returns the same c, so the call can be used inside
    /// an expression.
    /// </summary>
    internal static unsafe std.pf* ReleasePfAndReturn(std.pf* c) 
    {
        fke((std.rz*)c);
        return c;
    }
    
    /// <summary>
    /// Same arithmetic as GetPeDataPointer: the stored address plus 32 bytes.
    /// </summary>
    internal static unsafe std.og* GetPfDataPointer(std.pf* c) 
    {
        return (std.og*)(*(long*)c + 32L);
    }
    
    /// <summary>
    /// Copies the first 8 bytes of the ou into the pe and returns the pe. The ou itself is not
    /// modified.
    /// </summary>
    internal static unsafe std.pe* CopyOuToPe(std.ou* c, std.pe* e) 
    {
        *(long*)e = *(long*)c;
        return e;
    }
    
    /// <summary>
    /// The same address is passed twice, once as qg and once as ra, so fgy sees one object under
    /// two types.
    /// </summary>
    internal static unsafe void ReleaseOu(std.ou* c) 
    {
        fgy((std.qg*)c, (std.ra*)c);
    }
    
    internal static unsafe void ReleasePg(std.pg* c) 
    {
        fkl(c);
    }
    
    internal static unsafe void ReleasePh(std.ph* c) 
    {
        fkn(c);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPiNotEqual(std.pi* c, std.pi* _Right) 
    {
        return *(long*)c != *(long*)_Right;
    }
    
    /// <summary>
    /// Moves the stored address forward by 8 bytes, one pointer-sized slot. For example, 0x3000
    /// becomes 0x3008. Combined with IsPiNotEqual and GetPiValue, this lets a loop compare against
    /// an end value, read the slot, and step.
    /// </summary>
    internal static unsafe std.pi* AdvancePiPointer(std.pi* c) 
    {
        *(long*)c = *(long*)c + 8L;
        return c;
    }
    
    /// <summary>
    /// Double dereference: it returns the oc pointer stored in the slot that c currently points at.
    /// </summary>
    internal static unsafe std.oc* GetPiValue(std.pi* c) 
    {
        return *(std.oc**)c;
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPjNotEqual(std.pj* c, std.pj* _Right) 
    {
        return *(long*)c != *(long*)_Right;
    }
    
    /// <summary>
    /// The df is located 16 bytes past the stored address. For example, a stored 0x4000 gives
    /// 0x4010.
    /// </summary>
    internal static unsafe std.df* GetPjDfPointer(std.pj* c) 
    {
        return (std.df*)(*(long*)c + 16L);
    }
    
    /// <summary>
    /// Word copy from oo to pk; the source is left unchanged.
    /// </summary>
    internal static unsafe std.pk* CopyOoToPk(std.oo* c, std.pk* e) 
    {
        *(long*)e = *(long*)c;
        return e;
    }
    
    internal static unsafe void ReleaseOo(std.oo* c) 
    {
        fkw(c);
    }
    
    /// <summary>
    /// Returns the first 8 bytes of the om interpreted as a df pointer.
    /// </summary>
    internal static unsafe std.df* GetOmDfPointer(std.om* c) 
    {
        return *(std.df**)c;
    }
    
    internal static unsafe void ReleaseOm(std.om* c) 
    {
        fkx(c);
    }
    
    /// <summary>
    /// Offset 28 is added to the stored address. For example, 0x5000 gives 0x501C, which is not
    /// 8-byte aligned.
    /// </summary>
    internal static unsafe std.dt* GetEdDataPointer(std.ed* c) 
    {
        return (std.dt*)(*(long*)c + 28L);
    }
    
    /// <summary>
    /// The 64-bit result of fhd is written into the first word of e, and e is returned. The caller
    /// then reads the match through e, for example with GetEdDataPointer.
    /// </summary>
    internal static unsafe std.ed* FindEeEntry(std.ee* c, std.ed* e, uint* _Keyval) 
    {
        *(long*)e = fhd(c, _Keyval);
        return e;
    }
    
    internal static unsafe void ReleasePl(std.pl* c) 
    {
        flg(c);
    }
    
    internal static unsafe void ReleasePm(std.pm* c) 
    {
        flh(c);
    }
    
    /// <summary>
    /// Copies the first 8 bytes of the mw into pn; the mw is not modified.
    /// </summary>
    internal static unsafe std.pn* CopyMwToPn(std.mw* c, std.pn* e) 
    {
        *(long*)e = *(long*)c;
        return e;
    }
    
    internal static unsafe void ReleaseMw(std.mw* c) 
    {
        fll(c);
    }
    
    internal static unsafe void ReleasePo(std.po* c) 
    {
        flm(c);
    }
    
    internal static unsafe void ReleasePp(std.pp* c) 
    {
        // Delegates to FreePpBuffer with the same pointer.
        FreePpBuffer(c);
    }
    
    /// <summary>
    /// The element address is the base stored in c plus _Pos times 80. For example, _Pos 3 gives
    /// base + 240. No bounds check is made against the container size.
    /// </summary>
    internal static unsafe Brimeto.Technology.ModelViewerCore.InteropDx.Native.ProcessResults* GetProcessResultAt(std.mv* c, ulong _Pos) 
    {
        return (Brimeto.Technology.ModelViewerCore.InteropDx.Native.ProcessResults*)((long)(_Pos * 80UL) + *(long*)c);
    }
    
    /// <summary>
    /// The stride is 32 bytes per EntityProperties. For example, _Pos 2 gives base + 64, whose
    /// first int is what GetEntityState reads.
    /// </summary>
    internal static unsafe Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* GetEntityPropertiesAt(std.bz* c, ulong _Pos) 
    {
        return (Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties*)((long)(_Pos * 32UL) + *(long*)c);
    }
    
    /// <summary>
    /// Same computation as GetEntityPropertiesAt, so the two return identical pointers for the same
    /// arguments.
    /// </summary>
    internal static unsafe Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* GetEntityPropertiesAtIndex(std.bz* c, ulong _Pos) 
    {
        return (Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties*)((long)(_Pos * 32UL) + *(long*)c);
    }
    
    /// <summary>
    /// c is passed to gcd as an nm, and the same pointer is returned.
    /// </summary>
    internal static unsafe std.ni* ResetNi(std.ni* c) 
    {
        gcd((std.nm*)c);
        return c;
    }
    
    /// <summary>
    /// Stored address plus 28 bytes, the same offset used for ed entries.
    /// </summary>
    internal static unsafe std.pq* GetNiDataPointer(std.ni* c) 
    {
        return (std.pq*)(*(long*)c + 28L);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPrNotEqual(std.pr* c, std.pr* _Right) 
    {
        return *(long*)c != *(long*)_Right;
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPrEqual(std.pr* c, std.pr* _Right) 
    {
        return *(long*)c == *(long*)_Right;
    }
    
    /// <summary>
    /// The lookup result from fho overwrites e's first word; e is returned so IsPrEqual-style
    /// comparisons can follow.
    /// </summary>
    internal static unsafe std.ni* FindOsEntry(std.os* c, std.ni* e, std.oq* _Keyval) 
    {
        *(long*)e = fho(c, _Keyval);
        return e;
    }
    
    /// <summary>
    /// Copies the first word of the os into ni, giving it the same stored pointer.
    /// </summary>
    internal static unsafe std.ni* CopyOsToNi(std.os* c, std.ni* e) 
    {
        *(long*)e = *(long*)c;
        return e;
    }
    
    /// <summary>
    /// As in ReleaseOu, one address is passed to fhp under two types, qe and rg.
    /// </summary>
    internal static unsafe void ReleaseOs(std.os* c) 
    {
        fhp((std.qe*)c, (std.rg*)c);
    }
    
    internal static unsafe void ReleasePs(std.ps* c) 
    {
        fmt(c);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsNhNotEqual(std.nh* c, std.nh* _Right) 
    {
        return *(long*)c != *(long*)_Right;
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsNhEqual(std.nh* c, std.nh* _Right) 
    {
        return *(long*)c == *(long*)_Right;
    }
    
    /// <summary>
    /// The LayerIndex_t lives 16 bytes past the stored address. For example, a stored 0x6000 gives
    /// 0x6010.
    /// </summary>
    internal static unsafe SolreLio.LayerIndex_t* GetNhLayerIndex(std.nh* c) 
    {
        return (SolreLio.LayerIndex_t*)(*(long*)c + 16L);
    }
    
    internal static unsafe void ReleasePt(std.pt* c) 
    {
        // Delegates to FreePtBuffer with the same pointer.
        FreePtBuffer(c);
    }
    
    /// <summary>
    /// fhr receives c, e and the key, and e is returned, so the caller reads whatever fhr leaves in
    /// e.
    /// </summary>
    internal static unsafe std.op* InsertObLayer(std.ob* c, std.op* e, SolreLio.LayerIndex_t* _Val) 
    {
        fhr(c, e, _Val);
        return e;
    }
    
    /// <summary>
    /// Both sides are reinterpreted as ob and handed to fni; c is returned for chaining.
    /// </summary>
    internal static unsafe std.mx* AssignMx(std.mx* c, std.mx* _Right) 
    {
        fni((std.ob*)c, (std.ob*)_Right);
        return c;
    }
    
    /// <summary>
    /// Both sides are reinterpreted as os and handed to fms; c is returned.
    /// </summary>
    internal static unsafe std.ca* AssignCa(std.ca* c, std.ca* _Right) 
    {
        fms((std.os*)c, (std.os*)_Right);
        return c;
    }
    
    /// <summary>
    /// The buffer address is read before the word is zeroed, and this order matters. Afterwards c
    /// holds 0 and the caller alone holds the address, so a later FreePuBuffer on c passes 0 to
    /// hqw.
    /// </summary>
    internal static unsafe sbyte* DetachPuBuffer(msclr.interop.details.pu* c) 
    {
        sbyte* buffer = *(sbyte**)c;
        *(long*)c = 0L;
        return buffer;
    }
    
    /// <summary>
    /// Returns the stored address without changing c, unlike DetachPuBuffer.
    /// </summary>
    internal static unsafe sbyte* GetPuBuffer(msclr.interop.details.pu* c) 
    {
        return *(sbyte**)c;
    }
    
    /// <summary>
    /// The stored word is left as it was, so GetPuBuffer still returns the same address after this
    /// call.
    /// </summary>
    internal static unsafe void FreePuBuffer(msclr.interop.details.pu* c) 
    {
        hqw(*(long*)c);
    }
    
    /// <summary>
    /// The address returned by hrj replaces the first word of c. Any address already stored there
    /// is overwritten without being passed to hqw.
    /// </summary>
    internal static unsafe msclr.interop.details.pu* AllocatePuBuffer(msclr.interop.details.pu* c, ulong _size) 
    {
        *(long*)c = hrj(_size);
        return c;
    }
    
    internal static unsafe void ReleaseOi(std.oi* c) 
    {
        fnn(c);
    }
    
    internal static unsafe void ReleaseOl(std.ol* c) 
    {
        fnq(c);
    }
    
    internal static unsafe void ReleasePa(std.pa* c) 
    {
        fns(c);
    }
    
    internal static unsafe void ReleaseDz(std.dz* c) 
    {
        fnx(c);
    }
    
    internal static unsafe void ReleaseOy(std.oy* c) 
    {
        fob(c);
    }
    
    internal static unsafe void ReleaseEa(std.ea* c) 
    {
        fog(c);
    }
    
    internal static unsafe void ReleasePx(std.px* c) 
    {
        foj(c);
    }
    
    internal static unsafe std.py* ReturnPy(std.py* c) 
    {
        return c;
    }
    
    internal static unsafe void ReleaseOw(std.ow* c) 
    {
        fok(c);
    }
    
    internal static unsafe void ReleaseOz(std.oz* c) 
    {
        fom(c);
    }
    
    internal static unsafe void ReleaseOx(std.ox* c) 
    {
        foq(c);
    }
    
    internal static unsafe void ReleaseOj(std.oj* c) 
    {
        fov(c);
    }
    
    /// <summary>
    /// Plain byte offset from the stored address. For example, _Pos 5 gives base + 5.
    /// </summary>
    internal static unsafe byte* GetMyByteAt(std.my* c, ulong _Pos) 
    {
        return *(byte**)c + (long)_Pos;
    }
    
    /// <summary>
    /// Copies the my's stored address into ng; used together with the byte helpers that read ng's
    /// first word.
    /// </summary>
    internal static unsafe std.ng* CopyMyToNg(std.my* c, std.ng* e) 
    {
        *(long*)e = *(long*)c;
        return e;
    }
    
    internal static unsafe void ReleaseMy(std.my* c) 
    {
        foz(c);
    }
    
    internal static unsafe std.pz* ReturnPz(std.pz* c) 
    {
        return c;
    }
    
    /// <summary>
    /// Returns at once when both pointers are equal. Otherwise fkn would run on the source before
    /// fko copies from it, leaving nothing to copy.
    /// </summary>
    internal static unsafe std.od* AssignOd(std.od* c, std.od* _Right) 
    {
        if (c != _Right)
        {
            // fkn on the destination runs before fko fills it from _Right, so the destination's
            // previous contents are handled first.
            fkn((std.ph*)c);
            fko((std.ph*)c, (std.ph*)_Right);
        }
        return c;
    }
    
    internal static unsafe ushort* GetOkUShortAt(std.ok* c, ulong _Pos) 
    {
        // Elements are 2 bytes wide. For example, _Pos 4 gives base + 8.
        return (ushort*)((long)(_Pos * 2UL) + *(long*)c);
    }
    
    internal static unsafe void ReleaseOk(std.ok* c) 
    {
        fpa(c);
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsQaNotEqual(std.qa* c, std.qa* _Right) 
    {
        return *(long*)c != *(long*)_Right;
    }
    
    /// <summary>
    /// Steps the stored address by 4 bytes, one uint. For example, 0x7000 becomes 0x7004.
    /// </summary>
    internal static unsafe std.qa* AdvanceQaPointer(std.qa* c) 
    {
        *(long*)c = *(long*)c + 4L;
        return c;
    }
    
    /// <summary>
    /// Returns the current uint pointer held in c without advancing it.
    /// </summary>
    internal static unsafe uint* GetQaUIntPointer(std.qa* c) 
    {
        return *(uint**)c;
    }
    
    /// <summary>
    /// Elements are 4 bytes wide. For example, _Pos 10 gives base + 40. The index is not checked
    /// against the size.
    /// </summary>
    internal static unsafe uint* GetBwUIntAt(std.bw* c, ulong _Pos) 
    {
        return (uint*)((long)(_Pos * 4UL) + *(long*)c);
    }
    
    /// <summary>
    /// Copies the bw's stored address into qb for iteration.
    /// </summary>
    internal static unsafe std.qb* CopyBwToQb(std.bw* c, std.qb* e) 
    {
        *(long*)e = *(long*)c;
        return e;
    }
    
    /// <summary>
    /// Forwards to fjf; AppendBwUInt uses fjg with the same arguments.
    /// </summary>
    internal static unsafe void PushBwValue(std.bw* c, uint* _Val) 
    {
        fjf(c, _Val);
    }
    
    internal static unsafe void AppendBwUInt(std.bw* c, uint* _Val) 
    {
        fjg(c, _Val);
    }
    
    internal static unsafe std.gp* ReturnGp(std.gp* c) 
    {
        return c;
    }
    
    /// <summary>
    /// Same as GetMyByteAt but typed as signed bytes.
    /// </summary>
    internal static unsafe sbyte* GetQcByteAt(std.qc* c, ulong _Pos) 
    {
        return *(sbyte**)c + (long)_Pos;
    }
    
    internal static unsafe void ReleaseQc(std.qc* c) 
    {
        fpg(c);
    }
    
    /// <summary>
    /// The df is reinterpreted as ft before fpi produces the character pointer.
    /// </summary>
    internal static unsafe char* GetDfCharPointer(std.df* c) 
    {
        return fpi((std.ft*)c);
    }
    
    /// <summary>
    /// Only the first pointer is stored; the second is ignored. The other Initialize... iterator
    /// helpers that take pointer and ignored do the same.
    /// </summary>
    internal static unsafe std.ni* InitializeNi(std.ni* c, std.qd* pointer, std.qe* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.pe* InitializePe(std.pe* c, std.qf* pointer, std.qg* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.pk* InitializePk(std.pk* c, std.ql* pointer, std.qm* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.ed* InitializeEd(std.ed* c, std.fk* pointer, std.fl* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.pn* InitializePn(std.pn* c, std.oc* pointer, std._Container_base0* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.ng* InitializeNg(std.ng* c, byte* pointer, std._Container_base0* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.qb* InitializeQb(std.qb* c, uint* pointer, std._Container_base0* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe void ResetFp(std.fp* c) 
    {
    }
    
    /// <summary>
    /// Same body as InitializeNi, so ni and pr built from the same qd pointer hold identical words.
    /// </summary>
    internal static unsafe std.pr* InitializePr(std.pr* c, std.qd* pointer, std.qe* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.pf* InitializePf(std.pf* c, std.qf* pointer, std.qg* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe std.pj* InitializePj(std.pj* c, std.ql* pointer, std.qm* ignored) 
    {
        *(long*)c = (long)pointer;
        return c;
    }
    
    internal static unsafe void ResetFt(std.ft* c) 
    {
    }
    
    internal static unsafe RenderInterface.Texture* ReturnTexture(RenderInterface.Texture* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe void NoOpByteRange(byte** _First, byte** _Last) 
    {
    }
    
    internal static unsafe std.ng* ReturnNg(std.ng* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe byte** ReturnByteBuffer(byte** _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// The copy is done by fqg, and whatever pointer fqg returns is passed back unchanged.
    /// </summary>
    internal static unsafe byte* CopyBytes(byte* _First, byte* _Last, byte* _Dest) 
    {
        return fqg(_First, _Last, _Dest);
    }
    
    /// <summary>
    /// Copies the byte pointer stored at _UIt into the first word of _It. Nothing is returned.
    /// </summary>
    internal static unsafe void AssignNgFromByteBuffer(std.ng* _It, byte** _UIt) 
    {
        *(long*)_It = *(long*)_UIt;
    }
    
    /// <summary>
    /// Like ReturnGlPointer, returns its argument untouched.
    /// </summary>
    internal static unsafe double* ReturnDoublePointer(double* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.EffectFlags* ReturnEffectFlagsPointer(RenderInterface.EffectFlags* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.Material* ReturnMaterial(RenderInterface.Material* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.ok* ReturnOkPointer(std.ok* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.oj* ReturnOjPointer(std.oj* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.Topology* ReturnTopology(RenderInterface.Topology* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.df* ReturnDf(std.df* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe int* ReturnIntPointer(int* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe void NoOpNhRange(std.nh* _First, std.nh* _Last) 
    {
    }
    
    /// <summary>
    /// The hash comes from hdn applied to the key alone, so any qr gives the same value for the
    /// same key.
    /// </summary>
    internal static unsafe ulong HashLayerIndex(std.qr* c, SolreLio.LayerIndex_t* _Keyval) 
    {
        return hdn(_Keyval);
    }
    
    internal static unsafe SolreLio.LayerIndex_t* ReturnLayerIndex(SolreLio.LayerIndex_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe SolreLio.EntityIndex_t* ReturnEntityIndex(SolreLio.EntityIndex_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.my* ReturnMy(std.my* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.my* ReturnMyAlias(std.my* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe SolreLio.GeometryDefinitionIndex_t* ReturnGeometryDefinitionIndex(SolreLio.GeometryDefinitionIndex_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe SolreLio.SurfaceMaterialIndex_t* ReturnSurfaceMaterialIndex(SolreLio.SurfaceMaterialIndex_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.oq* ReturnOq(std.oq* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe Brimeto.Technology.ModelViewerCore.InteropDx.Native.StringProperties* ReturnStringProperties(Brimeto.Technology.ModelViewerCore.InteropDx.Native.StringProperties* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.Texture* ReturnTextureAlias(RenderInterface.Texture* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.bw* ReturnBw(std.bw* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.vector2_t* ReturnVector2(RenderInterface.vector2_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.vector3_t* ReturnVector3(RenderInterface.vector3_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe uint* ReturnUIntPointer(uint* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.EffectFlags* ReturnEffectFlagsAlias(RenderInterface.EffectFlags* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe double* ReturnDoubleAlias(double* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.ow* ReturnOwAlias(std.ow* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.vector2_t* ReturnVector2Alias(RenderInterface.vector2_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.vector4_t* ReturnVector4(RenderInterface.vector4_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe ushort* ReturnUShortPointer(ushort* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.ox* ReturnOxAlias(std.ox* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.vector3_t* ReturnVector3Alias(RenderInterface.vector3_t* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.oz* ReturnOzAlias(std.oz* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.EffectFlags* ReturnEffectFlagsSecond(RenderInterface.EffectFlags* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe int* ReturnIntAlias(int* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe RenderInterface.Point** ReturnPointPointer(RenderInterface.Point** _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// The Lines3D data is handed to fsj together with the dz to fill.
    /// </summary>
    internal static unsafe void InitializeDzLines(std.dz* c, RenderInterface.Lines3D* e) 
    {
        fsj(c, e);
    }
    
    /// <summary>
    /// The Billboards data is handed to fsl together with the ea to fill.
    /// </summary>
    internal static unsafe void InitializeEaBillboards(std.ea* c, RenderInterface.Billboards* e) 
    {
        fsl(c, e);
    }
    
    internal static unsafe std.qm* ReturnQm(std.qm* _Val) 
    {
        return _Val;
    }
    
    internal static unsafe std.df* ReturnDfAlias(std.df* _Ptr) 
    {
        return _Ptr;
    }
    
    internal static unsafe std.rd* ReturnRd(std.rd* _Val) 
    {
        return _Val;
    }
    
    internal static unsafe std.re* ReturnRe(std.re* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// The old value is read first, then the new one is copied in as a raw 8-byte word, and the old
    /// one is returned. _New_val itself is not cleared, so both locations hold the new pointer
    /// afterwards.
    /// </summary>
    internal static unsafe std.oc* ExchangeOcPointer(std.oc** _Val, void** _New_val) 
    {
        std.oc* previous = *_Val;
        *(long*)_Val = *(long*)_New_val;
        return previous;
    }
    
    internal static unsafe std.ga* ReturnGa(std.ga* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// Same exchange as ExchangeOcPointer, typed for EntityProperties pointers.
    /// </summary>
    internal static unsafe Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* ExchangeEntityPropertiesPointer(Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties** _Val, void** _New_val) 
    {
        Brimeto.Technology.ModelViewerCore.InteropDx.Native.EntityProperties* previous = *_Val;
        *(long*)_Val = *(long*)_New_val;
        return previous;
    }
    
    internal static unsafe std.mx* ReturnMx(std.mx* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.ca* ReturnCa(std.ca* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// Returns the length value as given, with no clamping.
    /// </summary>
    internal static ulong ReturnULong(ulong _Len) 
    {
        return _Len;
    }
    
    internal static unsafe std.rr* ReturnRr(std.rr* _Val) 
    {
        return _Val;
    }
    
    internal static unsafe std.pz* ReturnPzAlias(std.pz* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// Exchange for byte pointers: returns the previous address and leaves *_Val holding the new
    /// one.
    /// </summary>
    internal static unsafe byte* ExchangeBytePointer(byte** _Val, void** _New_val) 
    {
        byte* previous = *_Val;
        *(long*)_Val = *(long*)_New_val;
        return previous;
    }
    
    internal static unsafe std.od* ReturnOdAlias(std.od* _Val) 
    {
        return _Val;
    }
    
    internal static unsafe std.od* ReturnOdSecond(std.od* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.ie* ReturnIe(std.ie* _Val) 
    {
        return _Val;
    }
    
    internal static unsafe uint* ReturnUIntAlias(uint* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.gp* ReturnGpAlias(std.gp* _Arg) 
    {
        return _Arg;
    }
    
    /// <summary>
    /// Exchange for uint pointers, with the same read-then-write order as the other Exchange...
    /// helpers.
    /// </summary>
    internal static unsafe uint* ExchangeUIntPointer(uint** _Val, void** _New_val) 
    {
        uint* previous = *_Val;
        *(long*)_Val = *(long*)_New_val;
        return previous;
    }
    
    internal static unsafe std.fw* ReturnFw(std.fw* _Arg) 
    {
        return _Arg;
    }
    
    internal static unsafe std.pq* ReturnPq(std.pq* _Val) 
    {
        return _Val;
    }
}
