namespace WinLogoGui {
    /// <summary>
    ///   Vahvasti tyypitetty resurssiluokka lokalisoitujen resurssien hakemiseen.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class TurtleImages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal TurtleImages() {
        }
        
        /// <summary>
        ///   Palauttaa tässä luokassa käytetyn välimuistissa olevan ResourceManager-ilmentymän.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WinLogoGui.TurtleImages", typeof(TurtleImages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Ohittaa nykyisen threadin CurrentUICulture-ominaisuuden kaikille
        ///   tehtäville resurssien hakutoiminnoille tämän strongly typed -resurssiluokan avulla.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap CurrentBkg_13 {
            get {
                object obj = ResourceManager.GetObject("CurrentBkg_13", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap CurrentBkg_23 {
            get {
                object obj = ResourceManager.GetObject("CurrentBkg_23", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap DotBlue {
            get {
                object obj = ResourceManager.GetObject("DotBlue", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap DotGreen {
            get {
                object obj = ResourceManager.GetObject("DotGreen", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap DotRed {
            get {
                object obj = ResourceManager.GetObject("DotRed", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap DotYellow {
            get {
                object obj = ResourceManager.GetObject("DotYellow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap LightBlue {
            get {
                object obj = ResourceManager.GetObject("LightBlue", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap LightGreen {
            get {
                object obj = ResourceManager.GetObject("LightGreen", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap LightRed {
            get {
                object obj = ResourceManager.GetObject("LightRed", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap LightYellow {
            get {
                object obj = ResourceManager.GetObject("LightYellow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SimpleArrow {
            get {
                object obj = ResourceManager.GetObject("SimpleArrow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SimpleArrow_bkg {
            get {
                object obj = ResourceManager.GetObject("SimpleArrow_bkg", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallDotBlue {
            get {
                object obj = ResourceManager.GetObject("SmallDotBlue", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallDotGreen {
            get {
                object obj = ResourceManager.GetObject("SmallDotGreen", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallDotRed {
            get {
                object obj = ResourceManager.GetObject("SmallDotRed", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallDotYellow {
            get {
                object obj = ResourceManager.GetObject("SmallDotYellow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallLightBlue {
            get {
                object obj = ResourceManager.GetObject("SmallLightBlue", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallLightGreen {
            get {
                object obj = ResourceManager.GetObject("SmallLightGreen", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallLightRed {
            get {
                object obj = ResourceManager.GetObject("SmallLightRed", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Etsii paikallistetun bittikartan, joka on samankaltainen kuin Bitmap-tyyppinen.
        /// </summary>
        internal static global::System.Drawing.Bitmap SmallLightYellow {
            get {
                object obj = ResourceManager.GetObject("SmallLightYellow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}
