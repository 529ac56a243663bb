/*
 * Represents a native nav_st struct held by pointer; scancode, scanmod, flags, filler and crc are
 * read and written one field at a time through native accessors rather than stored in managed
 * fields. The public constructor asks native code for a new struct and takes ownership, so
 * Dispose, or failing that the finalizer, deletes it.
 */
using System;
using System.Runtime.InteropServices;

public class nav_st : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// Used when native code already holds the struct; cMemoryOwn decides whether this wrapper will
  /// delete it.
  /// </summary>
  internal nav_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(nav_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~nav_st() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_nav_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      // Suppressing finalization after an explicit Dispose skips the finalizer's second pass,
      // which would find a zero handle and do nothing.
      GC.SuppressFinalize(this);
    }
  }

  public byte[] scancode {
    set {
      ykpersDLLPINVOKE.nav_st_scancode_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.nav_st_scancode_get(swigCPtr);
    } }

  public byte[] scanmod {
    set {
      ykpersDLLPINVOKE.nav_st_scanmod_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.nav_st_scanmod_get(swigCPtr);
    } }

  public byte flags {
    set {
      ykpersDLLPINVOKE.nav_st_flags_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.nav_st_flags_get(swigCPtr);
    } }

  public byte filler {
    set {
      ykpersDLLPINVOKE.nav_st_filler_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.nav_st_filler_get(swigCPtr);
    } }

  public ushort crc {
    set {
      ykpersDLLPINVOKE.nav_st_crc_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.nav_st_crc_get(swigCPtr);
    } }

  public nav_st() : this(ykpersDLLPINVOKE.new_nav_st(), true) {
  }

}
