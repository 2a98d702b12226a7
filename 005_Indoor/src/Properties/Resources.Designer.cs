namespace Indoor.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Indoor.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static byte[] indoor_case {
            get {
                object obj = ResourceManager.GetObject("indoor_case", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] indoor_inlet {
            get {
                object obj = ResourceManager.GetObject("indoor_inlet", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] indoor_outlet {
            get {
                object obj = ResourceManager.GetObject("indoor_outlet", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] indoor_sink {
            get {
                object obj = ResourceManager.GetObject("indoor_sink", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] indoor_wall {
            get {
                object obj = ResourceManager.GetObject("indoor_wall", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_Indoor__Indoor_MomentumSink {
            get {
                object obj = ResourceManager.GetObject("Eddy_Indoor__Indoor_MomentumSink", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_Indoor__Indoor_VHS {
            get {
                object obj = ResourceManager.GetObject("Eddy_Indoor__Indoor_VHS", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_Indoor__Indoor_CO2Emitter {
            get {
                object obj = ResourceManager.GetObject("Eddy_Indoor__Indoor_CO2Emitter", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_Indoor__Indoor_ViralEmitter {
            get {
                object obj = ResourceManager.GetObject("Eddy_Indoor__Indoor_ViralEmitter", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
