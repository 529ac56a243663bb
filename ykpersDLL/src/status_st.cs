/*
 * Gives managed access to a native status_st struct through a held pointer. The three version
 * bytes, pgmSeq and touchLevel are not cached: every get calls native code on the struct and every
 * set writes straight into it. A wrapper from the public constructor owns the struct and deletes
 * it in Dispose; one built internally deletes it only if told that it owns it.
 */
using System;
using System.Runtime.InteropServices;

public class status_st : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// Adopts an existing pointer; pass true for cMemoryOwn only when no other code will free the
  /// struct.
  /// </summary>
  internal status_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(status_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~status_st() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_status_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public byte versionMajor {
    set {
      ykpersDLLPINVOKE.status_st_versionMajor_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.status_st_versionMajor_get(swigCPtr);
    } }

  public byte versionMinor {
    set {
      ykpersDLLPINVOKE.status_st_versionMinor_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.status_st_versionMinor_get(swigCPtr);
    } }

  public byte versionBuild {
    set {
      ykpersDLLPINVOKE.status_st_versionBuild_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.status_st_versionBuild_get(swigCPtr);
    } }

  public byte pgmSeq {
    set {
      ykpersDLLPINVOKE.status_st_pgmSeq_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.status_st_pgmSeq_get(swigCPtr);
    } }

  /// <summary>
  /// touchLevel is a ushort, ranging from 0 to 65535, while the other fields are single bytes.
  /// </summary>
  public ushort touchLevel {
    set {
      ykpersDLLPINVOKE.status_st_touchLevel_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.status_st_touchLevel_get(swigCPtr);
    } }

  public status_st() : this(ykpersDLLPINVOKE.new_status_st(), true) {
  }

}
