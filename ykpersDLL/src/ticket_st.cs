/*
 * Binds a managed object to a native ticket_st struct. uid, useCtr, tstpl, tstph, sessionCtr, rnd
 * and crc are accessed field by field through native get and set calls on the stored pointer, so
 * each read goes to the struct itself. The wrapper deletes the struct only when it owns it, either
 * on an explicit Dispose or when the finalizer runs.
 */
using System;
using System.Runtime.InteropServices;

public class ticket_st : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ticket_st(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Returns a zero HandleRef for a null wrapper, so the caller gets a null pointer instead of an
  /// exception from reading a field of null.
  /// </summary>
  internal static HandleRef getCPtr(ticket_st obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ticket_st() {
    Dispose();
  }

  public virtual void Dispose() {
    // The lock makes the check, the delete and the reset one step, so two threads disposing at
    // once cannot both reach the delete.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ykpersDLLPINVOKE.delete_ticket_st(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public byte[] uid {
    set {
      ykpersDLLPINVOKE.ticket_st_uid_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_uid_get(swigCPtr);
    } }

  public ushort useCtr {
    set {
      ykpersDLLPINVOKE.ticket_st_useCtr_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_useCtr_get(swigCPtr);
    } }

  public ushort tstpl {
    set {
      ykpersDLLPINVOKE.ticket_st_tstpl_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_tstpl_get(swigCPtr);
    } }

  public byte tstph {
    set {
      ykpersDLLPINVOKE.ticket_st_tstph_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_tstph_get(swigCPtr);
    } }

  public byte sessionCtr {
    set {
      ykpersDLLPINVOKE.ticket_st_sessionCtr_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_sessionCtr_get(swigCPtr);
    } }

  public ushort rnd {
    set {
      ykpersDLLPINVOKE.ticket_st_rnd_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_rnd_get(swigCPtr);
    } }

  public ushort crc {
    set {
      ykpersDLLPINVOKE.ticket_st_crc_set(swigCPtr, value);
    } 
    get {
      return ykpersDLLPINVOKE.ticket_st_crc_get(swigCPtr);
    } }

  public ticket_st() : this(ykpersDLLPINVOKE.new_ticket_st(), true) {
  }

}
