// Plain stand-in for the native C++ standard-library instantiations that 001 (InteropDx) points at; not the
// native code itself. Opaque structs: 001 only passes their addresses on and reads raw words through them.
namespace std
{
    /// <summary>Native vector of IDs; 001 sizes it and writes IDs into it.</summary>
    public struct bw
    {
        public void resize(ulong newSize) => throw NativeStandIn.Missing();

        public void set(long index, uint value) => throw NativeStandIn.Missing();
    }

    public struct ob
    {
        public struct _Clear_guard { }
    }

    public struct _Container_base0 { } public struct _Iterator_base0 { } public struct bz { } public struct ca { } public struct df { } public struct dt { } public struct dz { } public struct ea { } public struct ed { } public struct ee { }
    public struct ew { } public struct fk { } public struct fl { } public struct fp { } public struct ft { } public struct fv { } public struct fw { } public struct fy { } public struct ga { } public struct gb { }
    public struct gd { } public struct gl { } public struct gp { } public struct ie { } public struct jp { } public struct mv { } public struct mw { } public struct mx { } public struct my { } public struct ng { }
    public struct nh { } public struct ni { } public struct nl { } public struct nm { } public struct np { } public struct nq { } public struct nr { } public struct ns { } public struct nt { } public struct nu { }
    public struct oc { } public struct od { } public struct oe { } public struct of { } public struct og { } public struct oh { } public struct oi { } public struct oj { } public struct ok { } public struct ol { }
    public struct om { } public struct oo { } public struct op { } public struct oq { } public struct os { } public struct ou { } public struct ow { } public struct ox { } public struct oy { } public struct oz { }
    public struct pa { } public struct pd { } public struct pe { } public struct pf { } public struct pg { } public struct ph { } public struct pi { } public struct pj { } public struct pk { } public struct pl { }
    public struct pm { } public struct pn { } public struct po { } public struct pp { } public struct pq { } public struct pr { } public struct ps { } public struct pt { } public struct px { } public struct py { }
    public struct pz { } public struct qa { } public struct qb { } public struct qc { } public struct qd { } public struct qe { } public struct qf { } public struct qg { } public struct ql { } public struct qm { }
    public struct qr { } public struct qv { } public struct qy { } public struct qz { } public struct ra { } public struct rb { } public struct rd { } public struct re { } public struct rg { } public struct rh { }
    public struct rr { } public struct ru { } public struct rz { } public struct sa { } public struct sd { } public struct se { } public struct sf { } public struct sj { } public struct so { } public struct sw { }
    public struct ta { } public struct tf { } public struct tg { } public struct th { } public struct ti { } public struct tj { } public struct tk { } public struct tl { } public struct tn { } public struct to { }
    public struct tp { } public struct tq { } public struct tr { } public struct ts { } public struct tt { } public struct tu { } public struct tw { } public struct tx { } public struct tz { } public struct ua { }
    public struct vh { } public struct vk { } public struct vm { } public struct vn { } public struct vo { } public struct vq { } public struct vs { } public struct wc { } public struct wd { } public struct wf { }
    public struct xf { } public struct xg { } public struct xh { } public struct xi { } public struct xj { } public struct xk { } public struct xr { } public struct xv { } public struct xz { } public struct ya { }
    public struct yd { } public struct yh { } public struct yi { } public struct yj { } public struct ym { } public struct yn { } public struct yr { } public struct ys { } public struct yt { } public struct yu { }
    public struct yv { } public struct yw { } public struct yx { } public struct yy { } public struct yz { } public struct zf { }
}
