/*
 * Four operation kinds, add, update, delete and nop, numbered 0 to 3.
 */
using user;

namespace PelleNex
{
    public enum CloudInfoOps
    {
        add,update,delete,nop
    }
}
