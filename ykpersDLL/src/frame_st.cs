/*
 * Exposes a native frame_st struct to managed code through a pointer that the wrapper may or may
 * not own. payload, slot, crc and filler keep no managed state: each get or set is a separate
 * native call on the struct. Disposal frees the struct once, if it is owned, and then zeroes the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

public class frame_st : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal frame_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(frame_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~frame_st() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        // Only a wrapper built with ownership deletes the struct; one created around a borrowed
        // pointer just drops its handle.
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_frame_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public byte[] payload {
    set {
      ykpersDLLPINVOKE.frame_st_payload_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.frame_st_payload_get(swigCPtr);
    } }

  public byte slot {
    set {
      ykpersDLLPINVOKE.frame_st_slot_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.frame_st_slot_get(swigCPtr);
    } }

  public ushort crc {
    set {
      ykpersDLLPINVOKE.frame_st_crc_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.frame_st_crc_get(swigCPtr);
    } }

  public byte[] filler {
    set {
      ykpersDLLPINVOKE.frame_st_filler_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.frame_st_filler_get(swigCPtr);
    } }

  public frame_st() : this(ykpersDLLPINVOKE.new_frame_st(), true) {
  }

}
