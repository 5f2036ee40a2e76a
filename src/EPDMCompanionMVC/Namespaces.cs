// Namespaces that the code imports but that hold no types (yet). Declaring them lets those
// using directives resolve.

namespace EPDMCompanionMVC.Services.Search { }

namespace EPDMCompanionMVC.Services.Cutlist { }

namespace EPDMCompanionMVC.Services.Tooltip { }

namespace EPDMCompanionMVC.Services.Pdf { }

namespace EPDMCompanionMVC.Services.File.OIT { }

namespace EPDMCompanionMVC.Enums { }

namespace EPDMCompanionMVC.AppVault { }

namespace EPDMCompanionMVC.SolidWorks { }
