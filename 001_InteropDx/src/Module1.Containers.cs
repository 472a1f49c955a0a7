/*
 * Low-level helpers that work on raw native memory for container and render types. The
 * Allocate...Array helpers that size requests themselves check the element count against a limit,
 * multiply it by a fixed element size, return null for zero bytes, send requests of 4096 bytes or
 * more to etb and smaller ones to @new. Several GetMaxCount helpers return the same constant that
 * a matching allocator checks, and the cast helpers link the container types to each other. The
 * Destroy helpers run a type-specific teardown and free storage only when bit 0 of their flag is
 * set. The class keeps no state: every result comes from the arguments or from the called helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

internal partial class Module1
{
    /// <summary>
    /// Reinterprets the os pointer as a CompPair pointer without copying or checking, so the bytes
    /// at c are read through the CompPair layout from then on.
    /// </summary>
    internal unsafe static global::Brimeto.Technology.ModelViewerCore.InteropDx.Native.CompPair* ToCompPairPtr(global::std.os* c)
    {
        return (global::Brimeto.Technology.ModelViewerCore.InteropDx.Native.CompPair*)c;
    }

    /// <summary>
    /// Ignores c and returns a fixed count. It equals the limit that AllocateQdArray checks for rg,
    /// and CastToRg2 turns an os pointer into an rg pointer.
    /// </summary>
    internal unsafe static ulong GetMaxCountOs(global::std.os* c)
    {
        return 384307168202282325UL;
    }

    /// <summary>
    /// Ignores c and returns a constant. 2305843009213693951 times 8 is 18446744073709551608, which
    /// still fits in a ulong.
    /// </summary>
    internal unsafe static ulong GetMaxCountPs(global::std.ps* c)
    {
        return 2305843009213693951UL;
    }

    internal unsafe static void FreeClearGuard(global::std.ob._Clear_guard* c)
    {
        // Reads the first 8 bytes of the guard as the target address. Loading through long and
        // converting to ulong keeps all 64 bits, so any non-null address compares unequal to zero.
        ulong _Target = (ulong)(*(long*)c);
        // A zero field means there is no target, so hgt is skipped. SetClearGuardTarget is the
        // shown writer of this field.
        if (_Target != 0UL)
        {
            hgt(_Target);
        }
    }

    /// <summary>
    /// Writes the target address over the first 8 bytes of the guard and returns the same guard
    /// pointer, so the call can be chained. Passing null stores zero, which FreeClearGuard then
    /// skips.
    /// </summary>
    internal unsafe static global::std.ob._Clear_guard* SetClearGuardTarget(global::std.ob._Clear_guard* c, global::std.ob* _Target_)
    {
        *(long*)c = (long)_Target_;
        return c;
    }

    /// <summary>
    /// Returns raw, uninitialized storage for _Count nl elements of 8 bytes each. The c argument is
    /// not used.
    /// </summary>
    internal unsafe static global::std.nl* AllocateNlArray(global::std.tx* c, ulong _Count)
    {
        // The count is checked before any multiply: for every count up to 2305843009213693951, the
        // product with 8 stays within a ulong. Larger counts go to eea first.
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        // Example: 10 elements give 80 bytes, which take the @new path. 512 elements give exactly
        // 4096 bytes, which take the etb path.
        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        // A zero count yields null without any allocator call, so callers must accept null as the
        // result for an empty request.
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            // The threshold is inclusive: 4096 bytes goes here, while 4095 bytes would go to @new.
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.nl*)_Ptr;
    }

    /// <summary>
    /// Pointer reinterpretation only. No conversion or copy of the vs data happens.
    /// </summary>
    internal unsafe static global::std.qv* CastToQv(global::std.vs* c)
    {
        return (global::std.qv*)c;
    }

    /// <summary>
    /// Compares the first 8 bytes at each pointer as 64-bit values, so both pointers must point at
    /// readable 8-byte fields. The U1 marshalling returns the bool as a single byte.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool PointerEquals(global::std.nl* c, global::std.nl* _Right)
    {
        return *(long*)c == *(long*)_Right;
    }

    /// <summary>
    /// Ignores its argument. The constant matches the limit in AllocateRhArray; 768614336404564650
    /// times 24 is 18446744073709551600, still inside a ulong.
    /// </summary>
    internal unsafe static ulong GetMaxCountQv(global::std.qv* A_0)
    {
        return 768614336404564650UL;
    }

    internal unsafe static global::std.rh* AllocateRhArray(global::std.qv* c, ulong _Count)
    {
        if (_Count > 768614336404564650UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 24UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.rh*)_Ptr;
    }

    /// <summary>
    /// Copies the 8-byte value at c into _Pnode2 and returns _Pnode2. c is only read.
    /// </summary>
    internal unsafe static global::std.nl* CopyLongPointer(global::std.pt* c, global::std.nl* _Pnode2)
    {
        *(long*)_Pnode2 = *(long*)c;
        return _Pnode2;
    }

    internal unsafe static global::std.yh* CastToYh(global::std.wf* c)
    {
        return (global::std.yh*)c;
    }

    /// <summary>
    /// Exposes ob's storage as floats starting at its first byte. Indexing past the object's size
    /// is not checked here.
    /// </summary>
    internal unsafe static float* CastToFloatPtr(global::std.ob* c)
    {
        return (float*)c;
    }

    internal unsafe static float* CastQrToFloatPtr(global::std.qr* c)
    {
        return (float*)c;
    }

    /// <summary>
    /// Compares only the first 4 bytes of each LayerIndex_t, read as int. c is never read, so the
    /// result depends on the two keys alone.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool LayerIndexEquals(global::std.yh* c, global::SolreLio.LayerIndex_t* _Left, global::SolreLio.LayerIndex_t* _Right)
    {
        return *(int*)_Left == *(int*)_Right;
    }

    /// <summary>
    /// Forwards the key pointer to hdn and returns its result unchanged.
    /// </summary>
    internal unsafe static ulong HashLayerIndex2(global::SolreLio.LayerIndex_t* _Keyval)
    {
        return hdn(_Keyval);
    }

    /// <summary>
    /// The body is empty, so both textures keep their values after the call.
    /// </summary>
    internal unsafe static void SwapTextures(global::std.oi* c, global::RenderInterface.Texture* left, global::RenderInterface.Texture* right)
    {
    }

    /// <summary>
    /// Reserves uninitialized room for _Count Texture slots of 8 bytes each. Example: 600 slots
    /// need 4800 bytes and go to etb; 0 slots return null.
    /// </summary>
    internal unsafe static global::RenderInterface.Texture* AllocateTextureArray(global::std.tf* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.Texture*)_Ptr;
    }

    /// <summary>
    /// Empty body: neither mesh is read or written.
    /// </summary>
    internal unsafe static void SwapTriangleMeshes(global::std.ol* c, global::RenderInterface.TriangleMesh* left, global::RenderInterface.TriangleMesh* right)
    {
    }

    /// <summary>
    /// Ignores c. The value equals GetMaxCountTz and the AllocateTriangleMeshArray limit, and
    /// CastToTz2 turns an ol pointer into a tz pointer.
    /// </summary>
    internal unsafe static ulong GetMaxCountOl(global::std.ol* c)
    {
        return 2305843009213693951UL;
    }

    internal unsafe static void SwapPointSets(global::std.pa* c, global::RenderInterface.PointSet* left, global::RenderInterface.PointSet* right)
    {
    }

    internal unsafe static global::RenderInterface.PointSet* AllocatePointSetArray(global::std.tg* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.PointSet*)_Ptr;
    }

    internal unsafe static void SwapLines3D(global::std.dz* c, global::RenderInterface.Lines3D* left, global::RenderInterface.Lines3D* right)
    {
    }

    /// <summary>
    /// Same pattern with 8-byte Lines3D entries. Example: 1000 entries give 8000 bytes from etb.
    /// </summary>
    internal unsafe static global::RenderInterface.Lines3D* AllocateLines3DArray(global::std.gb* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.Lines3D*)_Ptr;
    }

    internal unsafe static void SwapLines25D(global::std.oy* c, global::RenderInterface.Lines25D* left, global::RenderInterface.Lines25D* right)
    {
    }

    internal unsafe static global::RenderInterface.Lines25D* AllocateLines25DArray(global::std.th* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.Lines25D*)_Ptr;
    }

    internal unsafe static void SwapBillboards(global::std.ea* c, global::RenderInterface.Billboards* left, global::RenderInterface.Billboards* right)
    {
    }

    /// <summary>
    /// Same pattern with 8-byte Billboards entries. Memory is not initialized, so entries must be
    /// constructed before use.
    /// </summary>
    internal unsafe static global::RenderInterface.Billboards* AllocateBillboardsArray(global::std.gd* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.Billboards*)_Ptr;
    }

    /// <summary>
    /// Returns the same constant as GetMaxCountPy, and CastToPy converts a px pointer into a py
    /// pointer.
    /// </summary>
    internal unsafe static ulong GetMaxCountPx(global::std.px* c)
    {
        return 192153584101141162UL;
    }

    internal unsafe static void SwapBillboard(global::std.ow* c, global::RenderInterface.Billboard* left, global::RenderInterface.Billboard* right)
    {
    }

    /// <summary>
    /// Same constant as GetMaxCountUa and the AllocateBillboardArray limit; CastToUa converts an ow
    /// pointer into a ua pointer.
    /// </summary>
    internal unsafe static ulong GetMaxCountOw(global::std.ow* c)
    {
        return 164703072086692425UL;
    }

    internal unsafe static void SwapQz(global::std.oz* c, global::std.qz* left, global::std.qz* right)
    {
    }

    internal unsafe static global::std.qz* AllocateQzArray(global::std.ti* c, ulong _Count)
    {
        if (_Count > 384307168202282325UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 48UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.qz*)_Ptr;
    }

    internal unsafe static void SwapQy(global::std.ox* c, global::std.qy* left, global::std.qy* right)
    {
    }

    /// <summary>
    /// Allocates 32-byte qy elements. The limit times 32 is 18446744073709551584. Example: 128
    /// elements give exactly 4096 bytes and take the etb path.
    /// </summary>
    internal unsafe static global::std.qy* AllocateQyArray(global::std.tj* c, ulong _Count)
    {
        if (_Count > 576460752303423487UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 32UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.qy*)_Ptr;
    }

    internal unsafe static void SwapVertex3(global::std.oj* c, global::RenderInterface.vertex3_t* left, global::RenderInterface.vertex3_t* right)
    {
    }

    /// <summary>
    /// Allocates 48-byte vertex3_t records under the same limit as AllocateQzArray. Example: 1000
    /// vertices give 48000 bytes from etb.
    /// </summary>
    internal unsafe static global::RenderInterface.vertex3_t* AllocateVertex3Array(global::std.tk* c, ulong _Count)
    {
        if (_Count > 384307168202282325UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 48UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.vertex3_t*)_Ptr;
    }

    /// <summary>
    /// Returns long.MaxValue. CastToPz2 converts my to pz, but GetMaxCountPz returns
    /// ulong.MaxValue, so the two limits differ.
    /// </summary>
    internal unsafe static ulong GetMaxCountMy(global::std.my* c)
    {
        return 9223372036854775807UL;
    }

    /// <summary>
    /// Same value as GetMaxCountTl, and CastToTl turns an ok pointer into a tl pointer.
    /// </summary>
    internal unsafe static ulong GetMaxCountOk(global::std.ok* c)
    {
        return 9223372036854775807UL;
    }

    internal unsafe static void SwapUintPointers(global::std.bw* c, uint* left, uint* right)
    {
    }

    internal unsafe static global::std.fv* CastToFv(global::std.ru* c)
    {
        return (global::std.fv*)c;
    }

    internal unsafe static ulong GetMaxCountQc(global::std.qc* c)
    {
        return 9223372036854775807UL;
    }

    /// <summary>
    /// Ignores its argument. The value matches the count limit checked in AllocateCharArray.
    /// </summary>
    internal unsafe static ulong GetMaxCountFw(global::std.fw* A_0)
    {
        return 9223372036854775807UL;
    }

    /// <summary>
    /// Moves _Count 2-byte chars with memmove, so the source and destination ranges may overlap.
    /// Example: 5 chars move 10 bytes. Returns the destination start.
    /// </summary>
    internal unsafe static char* MoveChars(char* _First1, char* _First2, ulong _Count)
    {
        memmove(_First1, _First2, _Count * 2UL);
        return _First1;
    }

    /// <summary>
    /// Passes the count to wmemcmp, which returns negative, zero or positive by the first differing
    /// wide char. A count of zero compares nothing and gives zero.
    /// </summary>
    internal unsafe static int CompareWChars(char* _First1, char* _First2, ulong _Count)
    {
        return wmemcmp(_First1, _First2, (nuint)_Count);
    }

    /// <summary>
    /// Signed comparison where equal values give false, so it acts as a strict ordering. Example:
    /// -1 against 0 gives true, and 3 against 3 gives false. c is unused.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IntLessThan(global::std.sa* c, int* _Left, int* _Right)
    {
        return *(int*)_Left < *(int*)_Right;
    }

    [SpecialName]
    internal unsafe static global::std.rg* PassThroughRg(global::std.rg* c, global::std.rg* A_0)
    {
        // Returns c without reading A_0, so nothing from A_0 is copied into c.
        return c;
    }

    [SpecialName]
    internal unsafe static global::std.tx* PassThroughTx(global::std.tx* c, global::std.tx* A_0)
    {
        // Like PassThroughRg: the target is returned as is and A_0 is ignored.
        return c;
    }

    /// <summary>
    /// Runs htp on the object first and releases its memory only when bit 0 of deleteFlags is set. Without
    /// that bit the object is torn down but its storage stays with the caller. The teardown must
    /// come before delete because c is not usable after delete.
    /// </summary>
    internal unsafe static void* DestroyTexture(global::RenderInterface.Texture* c, uint deleteFlags)
    {
        htp(c);
        if ((deleteFlags & 1u) != 0u)
        {
            delete(c, 8UL);
        }

        // When bit 0 was set, the returned address points at freed storage. It is only fit for
        // comparison, not for access.
        return c;
    }

    /// <summary>
    /// Same pattern as DestroyTexture: teardown through hrh, then delete only when bit 0 of deleteFlags is
    /// set.
    /// </summary>
    internal unsafe static void* DestroyTriangleMesh(global::RenderInterface.TriangleMesh* c, uint deleteFlags)
    {
        hrh(c);
        if ((deleteFlags & 1u) != 0u)
        {
            delete(c, 8UL);
        }

        return c;
    }

    /// <summary>
    /// Tears down through hrg first. Example: deleteFlags 1 or 3 free the 8 bytes, while 0 or 2
    /// leave bit 0 clear and keep the storage.
    /// </summary>
    internal unsafe static void* DestroyPointSet(global::RenderInterface.PointSet* c, uint deleteFlags)
    {
        hrg(c);
        if ((deleteFlags & 1u) != 0u)
        {
            delete(c, 8UL);
        }

        return c;
    }

    /// <summary>
    /// Teardown through hrf, then a conditional free. Only bit 0 is tested, and other flag bits
    /// have no effect.
    /// </summary>
    internal unsafe static void* DestroyLines3D(global::RenderInterface.Lines3D* c, uint deleteFlags)
    {
        hrf(c);
        if ((deleteFlags & 1u) != 0u)
        {
            delete(c, 8UL);
        }

        return c;
    }

    /// <summary>
    /// Teardown through hre, then a conditional free on bit 0. The pointer is returned in both
    /// cases.
    /// </summary>
    internal unsafe static void* DestroyLines25D(global::RenderInterface.Lines25D* c, uint deleteFlags)
    {
        hre(c);
        if ((deleteFlags & 1u) != 0u)
        {
            delete(c, 8UL);
        }

        return c;
    }

    /// <summary>
    /// Teardown through hrd. The object must not be read after a call with bit 0 set, because
    /// delete has released it.
    /// </summary>
    internal unsafe static void* DestroyBillboards(global::RenderInterface.Billboards* c, uint deleteFlags)
    {
        hrd(c);
        if ((deleteFlags & 1u) != 0u)
        {
            delete(c, 8UL);
        }

        return c;
    }

    /// <summary>
    /// Stores only the address of pointer into the first 8 bytes of c. The third argument is ignored.
    /// </summary>
    internal unsafe static global::std.nr* InitNrFromPointer(global::std.nr* c, global::std.tt* pointer, global::std.wc* ignored)
    {
        *(long*)c = (long)pointer;
        return c;
    }

    /// <summary>
    /// Stores only the pointer address into the first 8 bytes of c, as InitNrFromPointer does, and
    /// ignores the third argument.
    /// </summary>
    internal unsafe static global::std.ns* InitNsFromPointer(global::std.ns* c, global::std.tu* pointer, global::std.wd* ignored)
    {
        *(long*)c = (long)pointer;
        return c;
    }

    /// <summary>
    /// Same single 8-byte store for ya, with the yi argument ignored.
    /// </summary>
    internal unsafe static global::std.ya* InitYaFromPointer(global::std.ya* c, global::std.xh* pointer, global::std.yi* ignored)
    {
        *(long*)c = (long)pointer;
        return c;
    }

    /// <summary>
    /// Same single 8-byte store for nu, with the yj argument ignored.
    /// </summary>
    internal unsafe static global::std.nu* InitNuFromPointer(global::std.nu* c, global::std.xj* pointer, global::std.yj* ignored)
    {
        *(long*)c = (long)pointer;
        return c;
    }

    /// <summary>
    /// Returns c unchanged. The qv argument is neither read nor stored.
    /// </summary>
    internal unsafe static global::std.tx* ForwardTx(global::std.tx* c, global::std.qv* ignored)
    {
        return c;
    }

    internal unsafe static global::std.vh* ForwardVh(global::std.vh* c, global::std.se* ignored)
    {
        return c;
    }

    internal unsafe static global::std.vk* ForwardVk(global::std.vk* c, global::std.sf* ignored)
    {
        return c;
    }

    internal unsafe static global::std.tx* ForwardTxSw(global::std.tx* c, global::std.sw* ignored)
    {
        return c;
    }

    internal unsafe static global::std.tq* ForwardTq(global::std.tq* c, global::std.se* ignored)
    {
        return c;
    }

    internal unsafe static global::std.ts* ForwardTs(global::std.ts* c, global::std.sf* ignored)
    {
        return c;
    }

    internal unsafe static global::std.qv* ForwardQv(global::std.qv* c, global::std.sw* ignored)
    {
        return c;
    }

    /// <summary>
    /// Returns _Arg without dereferencing it, so a null pointer passes through unchanged.
    /// </summary>
    internal unsafe static global::RenderInterface.Texture* IdentityTexture(global::RenderInterface.Texture* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::RenderInterface.TriangleMesh** IdentityTriangleMeshPtr(global::RenderInterface.TriangleMesh** _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::RenderInterface.TriangleMesh* IdentityTriangleMesh(global::RenderInterface.TriangleMesh* _Arg)
    {
        return _Arg;
    }

    internal unsafe static uint* IdentityUintPtr(uint* _Val)
    {
        return _Val;
    }

    internal unsafe static global::std.oc* IdentityOc(global::std.oc* _Val)
    {
        return _Val;
    }

    internal unsafe static global::std.oc* IdentityOcArg(global::std.oc* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Reads one pointer through _Val, so _Val must be non-null and readable. The oc object itself
    /// is not touched.
    /// </summary>
    internal unsafe static global::std.oc* DereferenceOc(global::std.oc** _Val)
    {
        return *_Val;
    }

    internal unsafe static global::std.qd** IdentityQdPtr(global::std.qd** _Val)
    {
        return _Val;
    }

    internal unsafe static global::std.qf** IdentityQfPtr(global::std.qf** _Val)
    {
        return _Val;
    }

    internal unsafe static global::RenderInterface.Billboard* IdentityBillboard(global::RenderInterface.Billboard* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Single load through _Val. The Billboard data is not copied.
    /// </summary>
    internal unsafe static global::RenderInterface.Billboard* DereferenceBillboard(global::RenderInterface.Billboard** _Val)
    {
        return *_Val;
    }

    internal unsafe static global::RenderInterface.Billboards* IdentityBillboards2(global::RenderInterface.Billboards* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qy* IdentityQy(global::std.qy* _Val)
    {
        return _Val;
    }

    internal unsafe static global::RenderInterface.Lines25D* IdentityLines25D(global::RenderInterface.Lines25D* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qz* IdentityQz(global::std.qz* _Val)
    {
        return _Val;
    }

    internal unsafe static global::RenderInterface.Lines3D* IdentityLines3D2(global::RenderInterface.Lines3D* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::RenderInterface.PointSet* IdentityPointSet(global::RenderInterface.PointSet* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The first parameter is unused. Passes destination _Ptr and source c to jbp in that order.
    /// </summary>
    internal unsafe static void MoveLines3D(global::std.gb* __unnamed000, global::RenderInterface.Lines3D* _Ptr, global::RenderInterface.Lines3D* c)
    {
        jbp(_Ptr, c);
    }

    /// <summary>
    /// Hands destination _Ptr and source c to jbr. The gd argument is ignored.
    /// </summary>
    internal unsafe static void MoveBillboards(global::std.gd* __unnamed000, global::RenderInterface.Billboards* _Ptr, global::RenderInterface.Billboards* c)
    {
        jbr(_Ptr, c);
    }

    internal unsafe static global::RenderInterface.PointSet* IdentityPointSetArg(global::RenderInterface.PointSet* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Forwards destination _Ptr and source c to jbo without using the tg argument.
    /// </summary>
    internal unsafe static void MovePointSet(global::std.tg* __unnamed000, global::RenderInterface.PointSet* _Ptr, global::RenderInterface.PointSet* c)
    {
        jbo(_Ptr, c);
    }

    internal unsafe static global::RenderInterface.Lines25D* IdentityLines25DArg(global::RenderInterface.Lines25D* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Forwards destination _Ptr and source c to jbq without using the th argument.
    /// </summary>
    internal unsafe static void MoveLines25D(global::std.th* __unnamed000, global::RenderInterface.Lines25D* _Ptr, global::RenderInterface.Lines25D* c)
    {
        jbq(_Ptr, c);
    }

    internal unsafe static global::RenderInterface.camera_s** IdentityCameraPtr(global::RenderInterface.camera_s** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Reads the camera pointer stored at _Val, which must be readable.
    /// </summary>
    internal unsafe static global::RenderInterface.camera_s* DereferenceCamera2(global::RenderInterface.camera_s** _Val)
    {
        return *_Val;
    }

    internal unsafe static global::RenderInterface.camera_s* IdentityCamera(global::RenderInterface.camera_s* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qz** IdentityQzPtr(global::std.qz** _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qz* IdentityQzArg2(global::std.qz* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qy** IdentityQyPtr(global::std.qy** _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qy* IdentityQyArg2(global::std.qy* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::RenderInterface.vertex3_t** IdentityVertex3Ptr(global::RenderInterface.vertex3_t** _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::RenderInterface.vertex3_t* IdentityVertex3Arg2(global::RenderInterface.vertex3_t* _Arg)
    {
        return _Arg;
    }

    internal unsafe static byte* IdentityBytePtr2(byte* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies exactly one byte from c into _Ptr. The pz argument plays no part.
    /// </summary>
    internal unsafe static void MoveByte(global::std.pz* __unnamed000, byte* _Ptr, byte* c)
    {
        *_Ptr = *c;
    }

    internal unsafe static sbyte* IdentitySBytePtr(sbyte* _Arg)
    {
        return _Arg;
    }

    internal unsafe static ushort* IdentityUshortPtr2(ushort* _Arg)
    {
        return _Arg;
    }

    internal unsafe static sbyte* IdentitySByteArg(sbyte* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies exactly one signed byte from c into _Ptr.
    /// </summary>
    internal unsafe static void MoveSByte(global::std.fv* __unnamed000, sbyte* _Ptr, sbyte* c)
    {
        *_Ptr = *c;
    }

    internal unsafe static global::std.yr* IdentityYr(global::std.yr* _Val)
    {
        return _Val;
    }

    internal unsafe static global::std.ys* IdentityYs(global::std.ys* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Leaves _Ptr untouched. The body performs no work.
    /// </summary>
    internal unsafe static void NoOpYs(global::std.ts* __unnamed000, global::std.ys* _Ptr)
    {
    }

    /// <summary>
    /// Reinterprets the sj storage as a uint without reading it.
    /// </summary>
    internal unsafe static uint* CastToUintPtr(global::std.sj* _Val)
    {
        return (uint*)_Val;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool UintNotEquals(global::std.sd* c, uint* _Keyval1, uint* _Keyval2)
    {
        // Reading both keys as int does not change the answer, because equality compares the same
        // 32 bits either way. Returns true only when the two values differ.
        return !(*(int*)_Keyval1 == *(int*)_Keyval2);
    }

    internal unsafe static uint* CastToUintPtrSo(global::std.so* _Val)
    {
        return (uint*)_Val;
    }

    internal unsafe static global::std.qv* IdentityQvArg2(global::std.qv* _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.ql** IdentityQlPtr(global::std.ql** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the 8-byte pointer value held in c into _Obj. The qf object it refers to is not read
    /// or copied.
    /// </summary>
    internal unsafe static void AssignQfPointer(global::std.qf** _Obj, global::std.qf** c)
    {
        *(long*)_Obj = *(long*)c;
    }

    internal unsafe static ulong* IdentityUlongPtr(ulong* _Arg)
    {
        return _Arg;
    }

    internal unsafe static void NoOpNpRange(global::std.np** _First, global::std.np** _Last)
    {
    }

    internal unsafe static void NoOpNqRange(global::std.nq** _First, global::std.nq** _Last)
    {
    }

    internal unsafe static void NoOpTt(global::std.tt** _Obj)
    {
    }

    internal unsafe static global::std.vm* IdentityVm2(global::std.vm* _Arg)
    {
        return _Arg;
    }

    internal unsafe static void NoOpTu(global::std.tu** _Obj)
    {
    }

    internal unsafe static global::std.vn* IdentityVn2(global::std.vn* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Frees the node with a size of 24 passed to delete. _Al is not used, and the node is not torn
    /// down first.
    /// </summary>
    internal unsafe static void FreeXhNode(global::std.xi* _Al, global::std.xh* _Ptr)
    {
        delete(_Ptr, 24UL);
    }

    internal unsafe static void NoOpXh(global::std.xh** _Obj)
    {
    }

    /// <summary>
    /// Frees the xj node with a size of 56 and no prior teardown. _Al is not used.
    /// </summary>
    internal unsafe static void FreeXjNode(global::std.xk* _Al, global::std.xj* _Ptr)
    {
        delete(_Ptr, 56UL);
    }

    internal unsafe static void NoOpXj(global::std.xj** _Obj)
    {
    }

    internal unsafe static global::std.vo* IdentityVo2(global::std.vo* _Arg)
    {
        return _Arg;
    }

    internal unsafe static void AssignQdPointer(global::std.qd** _Obj, global::std.qd** c)
    {
        *(long*)_Obj = *(long*)c;
    }

    internal unsafe static global::std.qd** IdentityQdArg(global::std.qd** _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.nl** IdentityNlPtr(global::std.nl** _Arg)
    {
        return _Arg;
    }

    internal unsafe static void NoOpNlRange(global::std.nl** _First, global::std.nl** _Last)
    {
    }

    internal unsafe static global::std.rh** IdentityRhPtr(global::std.rh** _Arg)
    {
        return _Arg;
    }

    internal unsafe static global::std.qg* IdentityQg2(global::std.qg* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Returns the byte size for _Count 8-byte items. Example: 3 gives 24. The check before it
    /// keeps the multiply from wrapping for accepted counts.
    /// </summary>
    internal static ulong GetMaxCountBytes8(ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        return _Count * 8UL;
    }

    /// <summary>
    /// Copies the 8-byte pointer stored in c into _Obj.
    /// </summary>
    internal unsafe static void AssignTpPointer(global::std.tp** _Obj, global::std.tp** c)
    {
        *(long*)_Obj = *(long*)c;
    }

    internal unsafe static void AssignTrPointer(global::std.tr** _Obj, global::std.tr** c)
    {
        *(long*)_Obj = *(long*)c;
    }

    internal unsafe static global::std.nr* DereferenceNr(global::std.nr** _It)
    {
        return *_It;
    }

    internal unsafe static global::std.ns* DereferenceNs(global::std.ns** _It)
    {
        return *_It;
    }

    internal unsafe static global::std.nt* DereferenceNt(global::std.nt** _It)
    {
        return *_It;
    }

    internal unsafe static global::std.nu* DereferenceNu(global::std.nu** _It)
    {
        return *_It;
    }

    internal unsafe static void AssignRhPointer2(global::std.rh** _Obj, global::std.rh** c)
    {
        *(long*)_Obj = *(long*)c;
    }

    /// <summary>
    /// Loads the count through an 8-byte read and passes it, along with _Al, to hkv. No size check
    /// happens here.
    /// </summary>
    internal unsafe static global::RenderInterface.camera_s* AllocateCameraArray(global::std.py* _Al, ulong* _Count)
    {
        return hkv(_Al, (ulong)(*(long*)_Count));
    }

    /// <summary>
    /// Same forwarding as AllocateCameraArray, but to hkw.
    /// </summary>
    internal unsafe static byte* AllocateByteArray(global::std.pz* _Al, ulong* _Count)
    {
        return hkw(_Al, (ulong)(*(long*)_Count));
    }

    internal unsafe static void NoOpYv(global::std.yv* c)
    {
    }

    internal unsafe static void NoOpYu(global::std.yu* c)
    {
    }

    internal unsafe static void NoOpYt(global::std.yt* c)
    {
    }

    internal unsafe static void NoOpYn(global::std.yn* c)
    {
    }

    internal unsafe static void NoOpYm(global::std.ym* c)
    {
    }

    /// <summary>
    /// Same constant as GetMaxCountOw and the AllocateBillboardArray limit.
    /// </summary>
    internal unsafe static ulong GetMaxCountUa(global::std.ua* A_0)
    {
        return 164703072086692425UL;
    }

    internal unsafe static global::std.sa* CastToSa(global::std.tn* c)
    {
        return (global::std.sa*)c;
    }

    /// <summary>
    /// Matches the AllocateQfArray limit; 288230376151711743 times 64 is 18446744073709551552.
    /// </summary>
    internal unsafe static ulong GetMaxCountRa(global::std.ra* A_0)
    {
        return 288230376151711743UL;
    }

    internal unsafe static global::std.qf* AllocateQfArray(global::std.ra* c, ulong _Count)
    {
        if (_Count > 288230376151711743UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 64UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.qf*)_Ptr;
    }

    internal unsafe static global::std.ra* IdentityRa(global::std.ra* c)
    {
        return c;
    }

    internal unsafe static global::std.ra* CastToRa2(global::std.ou* c)
    {
        return (global::std.ra*)c;
    }

    /// <summary>
    /// Matches the limit that AllocateOcArray checks for re pointers.
    /// </summary>
    internal unsafe static ulong GetMaxCountRe(global::std.re* A_0)
    {
        return 2305843009213693951UL;
    }

    internal unsafe static global::std.ta* CastToTa(global::std.rb* c)
    {
        return (global::std.ta*)c;
    }

    /// <summary>
    /// Matches the AllocateDfArray limit, and CastToTo2 turns an om pointer into a to pointer.
    /// </summary>
    internal unsafe static ulong GetMaxCountTo(global::std.to* A_0)
    {
        return 576460752303423487UL;
    }

    internal unsafe static global::std.to* CastToTo2(global::std.om* c)
    {
        return (global::std.to*)c;
    }

    /// <summary>
    /// Allocates 32-byte df elements under the same limit and threshold as AllocateQyArray.
    /// Example: 200 elements give 6400 bytes from etb.
    /// </summary>
    internal unsafe static global::std.df* AllocateDfArray(global::std.to* c, ulong _Count)
    {
        if (_Count > 576460752303423487UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 32UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.df*)_Ptr;
    }

    internal unsafe static ulong GetMaxCountTl(global::std.tl* A_0)
    {
        return 9223372036854775807UL;
    }

    internal unsafe static ulong GetMaxCountTz(global::std.tz* A_0)
    {
        return 2305843009213693951UL;
    }

    internal unsafe static ulong GetMaxCountPy(global::std.py* A_0)
    {
        return 192153584101141162UL;
    }

    /// <summary>
    /// Returns ulong.MaxValue, so no count is out of range by this limit.
    /// </summary>
    internal unsafe static ulong GetMaxCountPz(global::std.pz* A_0)
    {
        return 18446744073709551615UL;
    }

    internal unsafe static global::std.fy* IdentityFy(global::std.fy* c)
    {
        return c;
    }

    internal unsafe static global::std.tp* AllocateTpArray(global::std.tq* c, ulong _Count)
    {
        if (_Count > 461168601842738790UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 40UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.tp*)_Ptr;
    }

    internal unsafe static global::std.re* CastToRe2(global::std.mw* c)
    {
        return (global::std.re*)c;
    }

    internal unsafe static global::std.oc* AllocateOcArray(global::std.re* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.oc*)_Ptr;
    }

    internal unsafe static global::std.tr* AllocateTrArray(global::std.ts* c, ulong _Count)
    {
        if (_Count > 768614336404564650UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 24UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.tr*)_Ptr;
    }

    /// <summary>
    /// Allocates 8-byte nr entries. The xr argument is unused.
    /// </summary>
    internal unsafe static global::std.nr* AllocateNrArray(global::std.xr* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.nr*)_Ptr;
    }

    internal unsafe static global::std.xf* CastToXf(global::std.yw* c)
    {
        return (global::std.xf*)c;
    }

    /// <summary>
    /// Allocates 8-byte ns entries, returning null for a zero count.
    /// </summary>
    internal unsafe static global::std.ns* AllocateNsArray(global::std.xv* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.ns*)_Ptr;
    }

    internal unsafe static global::std.xg* CastToXg(global::std.yx* c)
    {
        return (global::std.xg*)c;
    }

    /// <summary>
    /// Allocates 8-byte nt entries. The contents are left uninitialized.
    /// </summary>
    internal unsafe static global::std.nt* AllocateNtArray(global::std.xz* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.nt*)_Ptr;
    }

    internal unsafe static global::std.xi* CastToXi(global::std.yy* c)
    {
        return (global::std.xi*)c;
    }

    /// <summary>
    /// Stores the node address in the first 8 bytes of c. _Plist is not read or recorded.
    /// </summary>
    internal unsafe static global::std.nt* InitNtFromNode(global::std.nt* c, global::std.xh* _Pnode, global::std.yi* _Plist)
    {
        *(long*)c = (long)_Pnode;
        return c;
    }

    /// <summary>
    /// Allocates 8-byte nu entries under the common limit and 4096-byte threshold.
    /// </summary>
    internal unsafe static global::std.nu* AllocateNuArray(global::std.yd* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.nu*)_Ptr;
    }

    internal unsafe static global::std.xk* CastToXk(global::std.yz* c)
    {
        return (global::std.xk*)c;
    }

    /// <summary>
    /// Stores only the node address into c and ignores _Plist, like InitNtFromNode.
    /// </summary>
    internal unsafe static global::std.zf* InitZfFromNode(global::std.zf* c, global::std.xj* _Pnode, global::std.yj* _Plist)
    {
        *(long*)c = (long)_Pnode;
        return c;
    }

    /// <summary>
    /// Forwards the key pointer to hjq and returns its result unchanged.
    /// </summary>
    internal unsafe static ulong HashUint(uint* _Keyval)
    {
        return hjq(_Keyval);
    }

    /// <summary>
    /// Same reinterpretation as ToCompPairPtr, but starting from a tw pointer.
    /// </summary>
    internal unsafe static global::Brimeto.Technology.ModelViewerCore.InteropDx.Native.CompPair* CastToCompPairPtr(global::std.tw* c)
    {
        return (global::Brimeto.Technology.ModelViewerCore.InteropDx.Native.CompPair*)c;
    }

    internal unsafe static ulong GetMaxCountRg(global::std.rg* A_0)
    {
        return 384307168202282325UL;
    }

    /// <summary>
    /// Allocates 48-byte qd elements; GetMaxCountRg reports the same limit. Example: 90 elements
    /// give 4320 bytes from etb.
    /// </summary>
    internal unsafe static global::std.qd* AllocateQdArray(global::std.rg* c, ulong _Count)
    {
        if (_Count > 384307168202282325UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 48UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::std.qd*)_Ptr;
    }

    internal unsafe static global::std.rg* IdentityRgArg2(global::std.rg* c)
    {
        return c;
    }

    /// <summary>
    /// Reinterprets os as rg, which links GetMaxCountOs to the rg allocation limit.
    /// </summary>
    internal unsafe static global::std.rg* CastToRg2(global::std.os* c)
    {
        return (global::std.rg*)c;
    }

    internal unsafe static global::std.tx* CastToTx(global::std.vq* c)
    {
        return (global::std.tx*)c;
    }

    /// <summary>
    /// Matches the limit that AllocateNlArray checks for tx pointers.
    /// </summary>
    internal unsafe static ulong GetMaxCountTx(global::std.tx* A_0)
    {
        return 2305843009213693951UL;
    }

    /// <summary>
    /// Behaves exactly like CastQrToFloatPtr.
    /// </summary>
    internal unsafe static float* CastQrToFloatPtrAlt(global::std.qr* c)
    {
        return (float*)c;
    }

    internal unsafe static global::std.tz* CastToTz2(global::std.ol* c)
    {
        return (global::std.tz*)c;
    }

    /// <summary>
    /// Allocates 8-byte TriangleMesh slots; GetMaxCountTz gives the same limit.
    /// </summary>
    internal unsafe static global::RenderInterface.TriangleMesh* AllocateTriangleMeshArray(global::std.tz* c, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 8UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.TriangleMesh*)_Ptr;
    }

    internal unsafe static global::std.py* CastToPy(global::std.px* c)
    {
        return (global::std.py*)c;
    }

    internal unsafe static global::std.ua* CastToUa(global::std.ow* c)
    {
        return (global::std.ua*)c;
    }

    internal unsafe static global::RenderInterface.Billboard* AllocateBillboardArray(global::std.ua* c, ulong _Count)
    {
        if (_Count > 164703072086692425UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 112UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (global::RenderInterface.Billboard*)_Ptr;
    }

    internal unsafe static global::std.pz* CastToPz2(global::std.my* c)
    {
        return (global::std.pz*)c;
    }

    internal unsafe static global::std.tl* CastToTl(global::std.ok* c)
    {
        return (global::std.tl*)c;
    }

    internal unsafe static ushort* AllocateUshortArray(global::std.tl* c, ulong _Count)
    {
        if (_Count > 9223372036854775807UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 2UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (ushort*)_Ptr;
    }

    /// <summary>
    /// Same limit and sizes as AllocateUshortArray, typed as char.
    /// </summary>
    internal unsafe static char* AllocateCharArray(global::std.fw* c, ulong _Count)
    {
        if (_Count > 9223372036854775807UL)
        {
            eea();
        }

        ulong _Bytes = _Count * 2UL;
        void* _Ptr;
        if (_Bytes == 0UL)
        {
            _Ptr = null;
        }
        else if (_Bytes >= 4096UL)
        {
            _Ptr = etb(_Bytes);
        }
        else
        {
            _Ptr = (void*)@new(_Bytes);
        }

        return (char*)_Ptr;
    }

    /// <summary>
    /// Reinterprets the binder as a Material and runs htn on it. Nothing is freed, so the storage
    /// remains with the caller.
    /// </summary>
    internal unsafe static void DestroyMaterialBinder(global::Brimeto.Technology.ModelViewerCore.InteropDx.Native.ObjectManipulator.MaterialBinder* c)
    {
        htn((global::RenderInterface.Material*)c);
    }

    /// <summary>
    /// Returns c and leaves the vm argument unread.
    /// </summary>
    internal unsafe static global::std.xr* IdentityXr(global::std.xr* c, global::std.vm* A_0)
    {
        return c;
    }

    internal unsafe static global::std.xv* IdentityXv(global::std.xv* c, global::std.vn* A_0)
    {
        return c;
    }

    internal unsafe static global::std.xz* IdentityXz(global::std.xz* c, global::std.gp* A_0)
    {
        return c;
    }

    internal unsafe static global::std.yd* IdentityYd(global::std.yd* c, global::std.vo* A_0)
    {
        return c;
    }

    internal unsafe static global::std.xf* IdentityXf(global::std.xf* c, global::std.vm* A_0)
    {
        return c;
    }

    internal unsafe static global::std.xg* IdentityXg(global::std.xg* c, global::std.vn* A_0)
    {
        return c;
    }

    internal unsafe static global::std.xi* IdentityXi(global::std.xi* c, global::std.gp* A_0)
    {
        return c;
    }

    internal unsafe static global::std.xk* IdentityXk(global::std.xk* c, global::std.vo* A_0)
    {
        return c;
    }

    internal unsafe static global::RenderInterface.TriangleMesh* IdentityTriangleMeshAlt(global::RenderInterface.TriangleMesh* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Forwards destination _Ptr and source c to jbs. The tz argument is unused.
    /// </summary>
    internal unsafe static void MoveTriangleMesh(global::std.tz* __unnamed000, global::RenderInterface.TriangleMesh* _Ptr, global::RenderInterface.TriangleMesh* c)
    {
        jbs(_Ptr, c);
    }

    internal unsafe static global::RenderInterface.TriangleMesh* IdentityTriangleMeshArg(global::RenderInterface.TriangleMesh* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same shape as MoveTriangleMesh, but the pointers go to hrc instead of jbs.
    /// </summary>
    internal unsafe static void MoveTriangleMeshAlt(global::std.tz* __unnamed000, global::RenderInterface.TriangleMesh* _Ptr, global::RenderInterface.TriangleMesh* c)
    {
        hrc(_Ptr, c);
    }

    internal unsafe static global::std.oc** IdentityOcPtr(global::std.oc** _Arg)
    {
        return _Arg;
    }
}
