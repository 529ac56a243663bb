/*
 * Managed handle on a native device_config_st struct, allocated natively by the public constructor
 * and released by Dispose or the finalizer only when this wrapper owns it. mode, crTimeout and
 * autoEjectTime each read or write the struct through a dedicated native accessor, with no managed
 * copy of the values.
 */
using System;
using System.Runtime.InteropServices;

public class device_config_st : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal device_config_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(device_config_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~device_config_st() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_device_config_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public byte mode {
    set {
      ykpersDLLPINVOKE.device_config_st_mode_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.device_config_st_mode_get(swigCPtr);
    } }

  public byte crTimeout {
    set {
      ykpersDLLPINVOKE.device_config_st_crTimeout_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.device_config_st_crTimeout_get(swigCPtr);
    } }

  /// <summary>
  /// As a ushort, autoEjectTime accepts 0 to 65535; the two byte fields accept 0 to 255.
  /// </summary>
  public ushort autoEjectTime {
    set {
      ykpersDLLPINVOKE.device_config_st_autoEjectTime_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.device_config_st_autoEjectTime_get(swigCPtr);
    } }

  /// <summary>
  /// Passing true makes this wrapper responsible for deleting the struct.
  /// </summary>
  public device_config_st() : this(ykpersDLLPINVOKE.new_device_config_st(), true) {
  }

}
