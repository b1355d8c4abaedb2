/*
 * Enumerates four launcher states, named Offline, Download, Update and Ready.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraveLix.Wpf;

public enum LauncherState
{
    Offline,
    Download,
    Update,
    Ready
}
