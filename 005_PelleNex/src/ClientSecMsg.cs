using System.Net.Sockets;
using System.Net.NetworkInformation;


using user;
using PelleNex;

namespace PelleNex
{   
}
