using System.Net.Sockets;
using System.Net.NetworkInformation;


using user;
using PelleNex;



using Newtonsoft.Json;
namespace PelleNex
{
}
