/*
 * Wraps a native config_st struct: the public constructor allocates one natively and owns it,
 * while the internal constructor adopts an existing pointer with ownership set by the caller.
 * Every property forwards one field read or write to a native get or set call on the stored
 * pointer, so no field value is kept on the managed side. Dispose, called directly or from the
 * finalizer, frees the struct only when it is owned and then zeroes the pointer.
 */
using System;
using System.Runtime.InteropServices;

public class config_st : IDisposable {
  /// <summary>
  /// HandleRef keeps this wrapper reachable until a native call using the pointer returns, so the
  /// finalizer cannot free the struct during that call.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// When false, the struct belongs to native code or to another owner, and Dispose leaves it
  /// alone.
  /// </summary>
  protected bool swigCMemOwn;

  internal config_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(config_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~config_st() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // Clearing the flag before the delete, under the lock, means a repeated or concurrent
          // Dispose can never free the struct twice.
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_config_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public byte[] fixed_ {
    set {
      ykpersDLLPINVOKE.config_st_fixed__set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_fixed__get(swigCPtr);
    } }

  public byte[] uid {
    set {
      ykpersDLLPINVOKE.config_st_uid_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_uid_get(swigCPtr);
    } }

  public byte[] key {
    set {
      ykpersDLLPINVOKE.config_st_key_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_key_get(swigCPtr);
    } }

  public byte[] accCode {
    set {
      ykpersDLLPINVOKE.config_st_accCode_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_accCode_get(swigCPtr);
    } }

  public byte fixedSize {
    set {
      ykpersDLLPINVOKE.config_st_fixedSize_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_fixedSize_get(swigCPtr);
    } }

  public byte extFlags {
    set {
      ykpersDLLPINVOKE.config_st_extFlags_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_extFlags_get(swigCPtr);
    } }

  public byte tktFlags {
    set {
      ykpersDLLPINVOKE.config_st_tktFlags_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_tktFlags_get(swigCPtr);
    } }

  public byte cfgFlags {
    set {
      ykpersDLLPINVOKE.config_st_cfgFlags_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_cfgFlags_get(swigCPtr);
    } }

  public byte[] rfu {
    set {
      ykpersDLLPINVOKE.config_st_rfu_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_rfu_get(swigCPtr);
    } }

  public ushort crc {
    set {
      ykpersDLLPINVOKE.config_st_crc_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.config_st_crc_get(swigCPtr);
    } }

  public config_st() : this(ykpersDLLPINVOKE.new_config_st(), true) {
  }

}
