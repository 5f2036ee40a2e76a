using EPDM.Interop.EdmInternal;

using EPDMCompanionMVC.Services;
using Microsoft.Win32;
using System.Net.Http;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Models.WebApi;
using SolidWorks.Interop.swdocumentmgr;
using EPDMCompanionMVC.Utilities;
using System.IO.Compression;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Services
{
}
