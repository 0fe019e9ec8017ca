using SecApiLib;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using TraceLib;
using json;

using user;
using PelleNex;

namespace PelleNex
{   
}
