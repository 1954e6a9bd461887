using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace FLAC_Optimizer.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals((object)FLAC_Optimizer.Properties.Resources.resourceMan, (object)null))
                    FLAC_Optimizer.Properties.Resources.resourceMan = new ResourceManager("FLAC_Optimizer.Properties.Resources", typeof(FLAC_Optimizer.Properties.Resources).Assembly);
                return FLAC_Optimizer.Properties.Resources.resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return FLAC_Optimizer.Properties.Resources.resourceCulture;
            }
            set
            {
                FLAC_Optimizer.Properties.Resources.resourceCulture = value;
            }
        }
    }
}
