/*
 * Delegate shape for a native callback that passes two raw pointers.
 */
using System;

public delegate void RAW_CF_CALLBACK(IntPtr CallbackInfo, IntPtr CallbackParameters);
