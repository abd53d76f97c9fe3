using System.Net.Http;

using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

using Einsatzklar.Desktop.Layout;

namespace Einsatzklar.Desktop;
