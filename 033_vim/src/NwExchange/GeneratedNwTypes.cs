namespace NwExchange {
    using System.Xml.Serialization;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum alignmentType {
        /// <remarks/>
        none,
        
        /// <remarks/>
        view,
        
        /// <remarks/>
        back,
        
        /// <remarks/>
        front,
        
        /// <remarks/>
        left,
        
        /// <remarks/>
        right,
        
        /// <remarks/>
        top,
        
        /// <remarks/>
        bottom,
        
        /// <remarks/>
        surface,
        
        /// <remarks/>
        line,
        
        /// <remarks/>
        custom,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum cameraMode {
        
        /// <remarks/>
        first,
        
        /// <remarks/>
        third,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum clashstatusType {
        
        /// <remarks/>
        @new,
        
        /// <remarks/>
        old,
        
        /// <remarks/>
        partial,
        
        /// <remarks/>
        ok,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum clashtesttypeType {
        
        /// <remarks/>
        hard,
        
        /// <remarks/>
        hard_conservative,
        
        /// <remarks/>
        clearance,
        
        /// <remarks/>
        duplicate,
        
        /// <remarks/>
        custom,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum clipPlaneModeType {
        
        /// <remarks/>
        planes,
        
        /// <remarks/>
        box,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum clipPlaneStateType {
        
        /// <remarks/>
        @default,
        
        /// <remarks/>
        disabled,
        
        /// <remarks/>
        enabled,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum commentstatusType {
        
        /// <remarks/>
        @new,
        
        /// <remarks/>
        active,
        
        /// <remarks/>
        approved,
        
        /// <remarks/>
        resolved,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum datatypeType {
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        int32,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        wstring,
        
        /// <remarks/>
        time,
        
        /// <remarks/>
        linear,
        
        /// <remarks/>
        area,
        
        /// <remarks/>
        volume,
        
        /// <remarks/>
        angle,
        
        /// <remarks/>
        name,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum findspectestType {
        
        /// <remarks/>
        never,
        
        /// <remarks/>
        attrib,
        
        /// <remarks/>
        no_attrib,
        
        /// <remarks/>
        prop,
        
        /// <remarks/>
        no_prop,
        
        /// <remarks/>
        same_type,
        
        /// <remarks/>
        equals,
        
        /// <remarks/>
        not_equals,
        
        /// <remarks/>
        less_than,
        
        /// <remarks/>
        less_equal,
        
        /// <remarks/>
        greater_equal,
        
        /// <remarks/>
        greater_than,
        
        /// <remarks/>
        contains,
        
        /// <remarks/>
        wildcard,
        
        /// <remarks/>
        within_day,
        
        /// <remarks/>
        within_week,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum lightingType {
        
        /// <remarks/>
        none,
        
        /// <remarks/>
        user,
        
        /// <remarks/>
        headlight,
        
        /// <remarks/>
        full,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum modeType {
        
        /// <remarks/>
        all,
        
        /// <remarks/>
        selected,
        
        /// <remarks/>
        below,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum modelunitsType {
        
        /// <remarks/>
        m,
        
        /// <remarks/>
        cm,
        
        /// <remarks/>
        mm,
        
        /// <remarks/>
        ft,
        
        /// <remarks/>
        @in,
        
        /// <remarks/>
        yrd,
        
        /// <remarks/>
        km,
        
        /// <remarks/>
        mi,
        
        /// <remarks/>
        um,
        
        /// <remarks/>
        mils,
        
        /// <remarks/>
        uin,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum projectionType {
        
        /// <remarks/>
        persp,
        
        /// <remarks/>
        ortho,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum renderType {
        
        /// <remarks/>
        textured,
        
        /// <remarks/>
        preview,
        
        /// <remarks/>
        shaded,
        
        /// <remarks/>
        wireframe,
        
        /// <remarks/>
        hiddenline,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum resultstatusType {
        
        /// <remarks/>
        @new,
        
        /// <remarks/>
        active,
        
        /// <remarks/>
        reviewed,
        
        /// <remarks/>
        approved,
        
        /// <remarks/>
        resolved,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.81.0")]
    [System.SerializableAttribute()]
    public enum toolType {
        
        /// <remarks/>
        none,
        
        /// <remarks/>
        wheel_view_object,
        
        /// <remarks/>
        wheel_tour_building,
        
        /// <remarks/>
        wheel_full_navigation,
        
        /// <remarks/>
        wheel_mini_view_object,
        
        /// <remarks/>
        wheel_mini_tour_building,
        
        /// <remarks/>
        wheel_mini_full_navigation,
        
        /// <remarks/>
        autocam_pan,
        
        /// <remarks/>
        autocam_zoom,
        
        /// <remarks/>
        autocam_zoom_window,
        
        /// <remarks/>
        autocam_orbit,
        
        /// <remarks/>
        autocam_orbit_free,
        
        /// <remarks/>
        autocam_orbit_constrained,
        
        /// <remarks/>
        autocam_look_at,
        
        /// <remarks/>
        autocam_look_around,
        
        /// <remarks/>
        autocam_walk,
        
        /// <remarks/>
        navigator_fixed,
        
        /// <remarks/>
        navigator_swivel,
        
        /// <remarks/>
        navigator_examine,
        
        /// <remarks/>
        navigator_walk,
        
        /// <remarks/>
        navigator_fly,
        
        /// <remarks/>
        navigator_turntable,
        
        /// <remarks/>
        navigator_zoom,
        
        /// <remarks/>
        navigator_pan_local,
        
        /// <remarks/>
        navigator_pan_world,
        
        /// <remarks/>
        navigator_swivel_world,
        
        /// <remarks/>
        navigator_orbit_world,
        
        /// <remarks/>
        navigator_zoom_box,
    }
}
