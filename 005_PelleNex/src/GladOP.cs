using user;
using PelleNex;



namespace PelleNex
{
}
