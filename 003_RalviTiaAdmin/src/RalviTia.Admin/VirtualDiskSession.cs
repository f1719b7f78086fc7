using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using RalviTia.VirtualDisks;
using Registry = Microsoft.Win32.Registry;

namespace RalviTia;
