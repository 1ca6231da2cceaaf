/*
 * Names the states of an application update check: not yet checked, in progress, and three
 * possible outcomes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor
{
    internal enum ApplicationUpdatePhase { NotChecked, Checking, Available, NoNewerRelease, Unavailable }

}
