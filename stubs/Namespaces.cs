// Stand-in for host framework namespaces that the sources import but call nothing from.
// Declaring them here lets those using directives resolve within this compilation.
namespace cyviRix.Utilities { }
namespace cyviRix.Framework.Util { }
namespace cyviRix.Framework.Encryption { }
namespace cyviRix.Framework.Services { }
namespace cyviRix.FrameworkBO.Facade { }
namespace cyviRix.Prm.BusinessObject.Security { }
namespace Neo.Framework { }
