using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Win32;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Interop;
using System.Windows.Input;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using System.Windows.Threading;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Keyboard = System.Windows.Input.Keyboard;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Policy;
using CyleNor.Mesh;
using System.Windows.Media.Animation;

namespace CyleNor
{
    public enum MsgState
    {
        Susuccess = 100,
        Error = 101,
        Wait = 102,
        Step = 103,
        Next = 104,
        Ban = 401,
        Overtime = 105
    }

}
