/*
 * Wraps a native ndef_st struct so managed code can set and read its len, type, data and
 * curAccCode fields, each through its own native get or set call on the stored pointer. Ownership
 * decides cleanup: structs made by the public constructor are deleted on Dispose or finalization,
 * while adopted ones are only detached.
 */
using System;
using System.Runtime.InteropServices;

public class ndef_st : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ndef_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ndef_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ndef_st() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_ndef_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// len and type are bytes, so only values from 0 to 255 can be passed to native code for either.
  /// </summary>
  public byte len {
    set {
      ykpersDLLPINVOKE.ndef_st_len_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ndef_st_len_get(swigCPtr);
    } }

  public byte type {
    set {
      ykpersDLLPINVOKE.ndef_st_type_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ndef_st_type_get(swigCPtr);
    } }

  public byte[] data {
    set {
      ykpersDLLPINVOKE.ndef_st_data_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ndef_st_data_get(swigCPtr);
    } }

  public byte[] curAccCode {
    set {
      ykpersDLLPINVOKE.ndef_st_curAccCode_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ndef_st_curAccCode_get(swigCPtr);
    } }

  public ndef_st() : this(ykpersDLLPINVOKE.new_ndef_st(), true) {
  }

}
