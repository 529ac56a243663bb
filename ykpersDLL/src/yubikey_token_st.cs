/*
 * Wraps a natively allocated token struct in a managed object, and each property reads or writes
 * one field through a P/Invoke call on the held pointer. The parameterless constructor allocates a
 * new struct and owns it, while the internal constructor wraps an existing pointer with ownership
 * chosen by the caller. Dispose and the finalizer free the struct only when it is owned, then zero
 * the handle.
 */
using System;

public class yubikey_token_st : IDisposable {
  private System.Runtime.InteropServices.HandleRef swigCPtr;
  /// <summary>
  /// True only when this wrapper must free the native struct; it is cleared before deletion so a
  /// repeated Dispose cannot free it twice.
  /// </summary>
  protected bool swigCMemOwn;

  internal yubikey_token_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new System.Runtime.InteropServices.HandleRef(this, cPtr);
  }

  internal static System.Runtime.InteropServices.HandleRef getCPtr(yubikey_token_st obj) {
    if (obj != null) {
      return obj.swigCPtr;
    } else {
      // A null wrapper maps to a zero-pointer handle rather than throwing, so native calls receive
      // a null pointer.
      return new System.Runtime.InteropServices.HandleRef(null, IntPtr.Zero);
    }
  }

  ~yubikey_token_st()  {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_yubikey_token_st(swigCPtr);
        }
        swigCPtr = new System.Runtime.InteropServices.HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Byte[] uid {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_uid_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_uid_get(swigCPtr);
    } 
  }

  public ushort ctr {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_ctr_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_ctr_get(swigCPtr);
    } 
  }

  public ushort tstpl {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_tstpl_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_tstpl_get(swigCPtr);
    } 
  }

  public byte tstph {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_tstph_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_tstph_get(swigCPtr);
    } 
  }

  public byte use {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_use_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_use_get(swigCPtr);
    } 
  }

  public ushort rnd {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_rnd_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_rnd_get(swigCPtr);
    } 
  }

  public ushort crc {
    set {
      ykpersDLLPINVOKE.yubikey_token_st_crc_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.yubikey_token_st_crc_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Takes ownership of the freshly allocated struct, so Dispose or the finalizer deletes it.
  /// </summary>
  public yubikey_token_st() : this(ykpersDLLPINVOKE.new_yubikey_token_st(), true) {
  }

}
