/*
 * Stands for a native yubikey_st pointer that managed code only passes along; the struct stays
 * opaque here and this class never frees it.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_yubikey_st {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_yubikey_st(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_yubikey_st() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_yubikey_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
