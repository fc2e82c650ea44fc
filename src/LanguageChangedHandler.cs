using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RestSharp;
using QRCoder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Windows.Interop;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Management;
using System.Windows.Shell;
using CyleNor.Mesh;

namespace CyleNor
{
    /// <summary>
    /// Called with the newly selected language code when the UI language changes.
    /// </summary>
    public delegate void LanguageChangedHandler(string languageCode);
}
