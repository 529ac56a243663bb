/*
 * Exposes the native YubiKey personalization functions and constants as static C# members,
 * forwarding every call to ykpersDLLPINVOKE. Methods that get a native pointer back turn
 * IntPtr.Zero into null; otherwise they wrap the address in a SWIGTYPE_p_* proxy. Methods that
 * take proxies or struct objects unwrap them with getCPtr before the call. Integer results are
 * returned unchanged, with no exception translation, and yk_strerror maps an error number to text.
 * The public constants are static readonly fields filled from native getter calls when the class
 * is initialized, not compile-time literals.
 */
using System;

/// <summary>
/// Holds no instance state: every member is static, so the class works as a flat namespace over the
/// native entry points.
/// </summary>
public class ykpersDLL {
  /// <summary>
  /// Asks the native side for a new int and wraps its address. A zero address yields null rather
  /// than a proxy, so callers must null-check before passing the result to intp_assign or
  /// intp_value. The proxy is built with false as its second argument, and delete_intp is the
  /// method here that hands the address back.
  /// </summary>
  public static SWIGTYPE_p_int new_intp() {
    IntPtr cPtr = ykpersDLLPINVOKE.new_intp();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_int(cPtr, false);
  }

  /// <summary>
  /// Same null-on-zero wrapping as new_intp, but value is forwarded to the native side at creation
  /// time instead of being set later with intp_assign.
  /// </summary>
  public static SWIGTYPE_p_int copy_intp(int value) {
    IntPtr cPtr = ykpersDLLPINVOKE.copy_intp(value);
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_int(cPtr, false);
  }

  /// <summary>
  /// Unwraps obj with getCPtr and passes the address to the native delete. Nothing here clears or
  /// nulls the C# proxy, so the object is still reachable after the call and the caller must stop
  /// using it.
  /// </summary>
  public static void delete_intp(SWIGTYPE_p_int obj) {
    ykpersDLLPINVOKE.delete_intp(SWIGTYPE_p_int.getCPtr(obj));
  }

  /// <summary>
  /// Writes value through the address held by obj. It pairs with intp_value, which reads through
  /// the same address, so the two act as the setter and getter for an int that lives in native
  /// memory.
  /// </summary>
  public static void intp_assign(SWIGTYPE_p_int obj, int value) {
    ykpersDLLPINVOKE.intp_assign(SWIGTYPE_p_int.getCPtr(obj), value);
  }

  /// <summary>
  /// Reads the int at obj's address. It is also the way to read the proxy returned by
  /// _yk_errno_location, since both use the SWIGTYPE_p_int type.
  /// </summary>
  public static int intp_value(SWIGTYPE_p_int obj) {
    return ykpersDLLPINVOKE.intp_value(SWIGTYPE_p_int.getCPtr(obj));
  }

  /// <summary>
  /// Returns the native result as is. Nothing in this class records whether initialization
  /// happened, so the order of calls relative to the open functions and yk_release is left entirely
  /// to the caller.
  /// </summary>
  public static int yk_init() {
    return ykpersDLLPINVOKE.yk_init();
  }

  /// <summary>
  /// Forwards to the native release and returns its int unchanged. Any yubikey proxies still held
  /// by the caller are not touched or invalidated here.
  /// </summary>
  public static int yk_release() {
    return ykpersDLLPINVOKE.yk_release();
  }

  /// <summary>
  /// Returns null when the native open yields a zero pointer, for example when no key could be
  /// opened. Callers must check for null before handing the result to yk_close_key or any other
  /// method that unwraps it with getCPtr.
  /// </summary>
  public static SWIGTYPE_p_yubikey_st yk_open_first_key() {
    IntPtr cPtr = ykpersDLLPINVOKE.yk_open_first_key();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_yubikey_st(cPtr, false);
  }

  /// <summary>
  /// Same null-on-zero rule as yk_open_first_key. arg0 is forwarded untouched, and this wrapper
  /// applies no range check to it.
  /// </summary>
  public static SWIGTYPE_p_yubikey_st yk_open_key(int arg0) {
    IntPtr cPtr = ykpersDLLPINVOKE.yk_open_key(arg0);
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_yubikey_st(cPtr, false);
  }

  /// <summary>
  /// arg1 is marshalled as a native int array. arg2 and arg3 are forwarded exactly as given, and
  /// arg2 is not computed from arg1.Length, so the caller must keep them consistent. A zero result
  /// pointer becomes null, as with the other open methods.
  /// </summary>
  public static SWIGTYPE_p_yubikey_st yk_open_key_vid_pid(int arg0, int[] arg1, uint arg2, int arg3) {
    IntPtr cPtr = ykpersDLLPINVOKE.yk_open_key_vid_pid(arg0, arg1, arg2, arg3);
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_yubikey_st(cPtr, false);
  }

  /// <summary>
  /// Passes the key's address to the native close and returns its code. The proxy k keeps its
  /// address afterwards, so it must not be reused once closed.
  /// </summary>
  public static int yk_close_key(SWIGTYPE_p_yubikey_st k) {
    return ykpersDLLPINVOKE.yk_close_key(SWIGTYPE_p_yubikey_st.getCPtr(k));
  }

  /// <summary>
  /// The status_st is passed by its native address, so whatever the native side writes lands in the
  /// memory behind that object. The caller must create it first; yk_check_firmware_version2 can
  /// then inspect the same object.
  /// </summary>
  public static int yk_get_status(SWIGTYPE_p_yubikey_st k, status_st status) {
    return ykpersDLLPINVOKE.yk_get_status(SWIGTYPE_p_yubikey_st.getCPtr(k), status_st.getCPtr(status));
  }

  /// <summary>
  /// Checks firmware through the open key handle. It is the variant to use when no status_st has
  /// been read yet.
  /// </summary>
  public static int yk_check_firmware_version(SWIGTYPE_p_yubikey_st k) {
    return ykpersDLLPINVOKE.yk_check_firmware_version(SWIGTYPE_p_yubikey_st.getCPtr(k));
  }

  /// <summary>
  /// Works from an already-filled status_st instead of a key handle, so it sees only what
  /// yk_get_status last put there.
  /// </summary>
  public static int yk_check_firmware_version2(status_st status) {
    return ykpersDLLPINVOKE.yk_check_firmware_version2(status_st.getCPtr(status));
  }

  /// <summary>
  /// slot, flags and the key address are forwarded unchanged. The out parameter guarantees serial
  /// is assigned on return even when the native call reports an error, so check the returned code
  /// before trusting the number.
  /// </summary>
  public static int yk_get_serial(SWIGTYPE_p_yubikey_st yk, byte slot, uint flags, out uint serial) {
    return ykpersDLLPINVOKE.yk_get_serial(SWIGTYPE_p_yubikey_st.getCPtr(yk), slot, flags, out serial);
  }

  /// <summary>
  /// Forwards every argument unchanged. last_data is a native buffer proxy rather than a managed
  /// array, so any bytes the native side stores there are visible only through that pointer.
  /// </summary>
  public static int yk_wait_for_key_status(SWIGTYPE_p_yubikey_st yk, byte slot, uint flags, uint max_time_ms, bool logic_and, byte mask, SWIGTYPE_p_unsigned_char last_data) {
    return ykpersDLLPINVOKE.yk_wait_for_key_status(SWIGTYPE_p_yubikey_st.getCPtr(yk), slot, flags, max_time_ms, logic_and, mask, SWIGTYPE_p_unsigned_char.getCPtr(last_data));
  }

  /// <summary>
  /// bufsize and expect_bytes are forwarded as given and are not derived from buf.Length, so a
  /// bufsize larger than the managed array is not caught here. bytes_read comes back through out
  /// and is assigned on every return.
  /// </summary>
  public static int yk_read_response_from_key(SWIGTYPE_p_yubikey_st yk, byte slot, uint flags, byte[] buf, uint bufsize, uint expect_bytes, out uint bytes_read) {
    return ykpersDLLPINVOKE.yk_read_response_from_key(SWIGTYPE_p_yubikey_st.getCPtr(yk), slot, flags, buf, bufsize, expect_bytes, out bytes_read);
  }

  /// <summary>
  /// acc_code is passed as a bare array with no length argument, so its size must already match
  /// what the native side reads. command is a single byte chosen by the caller, and no mapping to
  /// the SLOT_ constants happens here.
  /// </summary>
  public static int yk_write_command(SWIGTYPE_p_yubikey_st k, config_st cfg, byte command, byte[] acc_code) {
    return ykpersDLLPINVOKE.yk_write_command(SWIGTYPE_p_yubikey_st.getCPtr(k), config_st.getCPtr(cfg), command, acc_code);
  }

  /// <summary>
  /// Like yk_write_command, but it takes a confnum instead of a raw command byte. cfg is unwrapped
  /// to its native address, and acc_code follows the same no-length rule.
  /// </summary>
  public static int yk_write_config(SWIGTYPE_p_yubikey_st k, config_st cfg, int confnum, byte[] acc_code) {
    return ykpersDLLPINVOKE.yk_write_config(SWIGTYPE_p_yubikey_st.getCPtr(k), config_st.getCPtr(cfg), confnum, acc_code);
  }

  /// <summary>
  /// Passes the ndef_st by address together with the key handle and returns the native code.
  /// </summary>
  public static int yk_write_ndef(SWIGTYPE_p_yubikey_st yk, ndef_st ndef) {
    return ykpersDLLPINVOKE.yk_write_ndef(SWIGTYPE_p_yubikey_st.getCPtr(yk), ndef_st.getCPtr(ndef));
  }

  /// <summary>
  /// Differs from yk_write_ndef only by the extra confnum, which is forwarded unchanged.
  /// </summary>
  public static int yk_write_ndef2(SWIGTYPE_p_yubikey_st yk, ndef_st ndef, int confnum) {
    return ykpersDLLPINVOKE.yk_write_ndef2(SWIGTYPE_p_yubikey_st.getCPtr(yk), ndef_st.getCPtr(ndef), confnum);
  }

  /// <summary>
  /// device_config is passed by native address, so the caller must build and fill it before the
  /// call.
  /// </summary>
  public static int yk_write_device_config(SWIGTYPE_p_yubikey_st yk, device_config_st device_config) {
    return ykpersDLLPINVOKE.yk_write_device_config(SWIGTYPE_p_yubikey_st.getCPtr(yk), device_config_st.getCPtr(device_config));
  }

  /// <summary>
  /// scan_map is a native buffer proxy, not a managed string. The SCAN_MAP constant below is a
  /// managed string and cannot be passed here directly.
  /// </summary>
  public static int yk_write_scan_map(SWIGTYPE_p_yubikey_st yk, SWIGTYPE_p_unsigned_char scan_map) {
    return ykpersDLLPINVOKE.yk_write_scan_map(SWIGTYPE_p_yubikey_st.getCPtr(yk), SWIGTYPE_p_unsigned_char.getCPtr(scan_map));
  }

  /// <summary>
  /// bufcount is a separate int and is not checked against buf.Length.
  /// </summary>
  public static int yk_write_to_key(SWIGTYPE_p_yubikey_st yk, byte slot, byte[] buf, int bufcount) {
    return ykpersDLLPINVOKE.yk_write_to_key(SWIGTYPE_p_yubikey_st.getCPtr(yk), slot, buf, bufcount);
  }

  /// <summary>
  /// challenge_len and response_len are forwarded independently of challenge.Length and
  /// response.Length. The response array is pinned or copied by the marshaller, so output reaches
  /// the caller only through that array. may_block is an int rather than a bool.
  /// </summary>
  public static int yk_challenge_response(SWIGTYPE_p_yubikey_st yk, byte yk_cmd, int may_block, uint challenge_len, byte[] challenge, uint response_len, byte[] response) {
    return ykpersDLLPINVOKE.yk_challenge_response(SWIGTYPE_p_yubikey_st.getCPtr(yk), yk_cmd, may_block, challenge_len, challenge, response_len, response);
  }

  /// <summary>
  /// Takes only the key handle and returns the native result code.
  /// </summary>
  public static int yk_force_key_update(SWIGTYPE_p_yubikey_st yk) {
    return ykpersDLLPINVOKE.yk_force_key_update(SWIGTYPE_p_yubikey_st.getCPtr(yk));
  }

  /// <summary>
  /// Both vid and pid are out parameters and are assigned even on failure. They can be compared
  /// with YUBICO_VID and the *_PID fields below, which are read from the native side as well.
  /// </summary>
  public static int yk_get_key_vid_pid(SWIGTYPE_p_yubikey_st yk, out int vid, out int pid) {
    return ykpersDLLPINVOKE.yk_get_key_vid_pid(SWIGTYPE_p_yubikey_st.getCPtr(yk), out vid, out pid);
  }

  /// <summary>
  /// len is ref, so the caller's value goes in and whatever the native side stores comes back into
  /// the same variable. Set it before the call, because the wrapper does not fill it from
  /// capabilities.Length.
  /// </summary>
  public static int yk_get_capabilities(SWIGTYPE_p_yubikey_st yk, byte slot, uint flags, byte[] capabilities, ref uint len) {
    return ykpersDLLPINVOKE.yk_get_capabilities(SWIGTYPE_p_yubikey_st.getCPtr(yk), slot, flags, capabilities, ref len);
  }

  /// <summary>
  /// len is forwarded as given and is not tied to buf.Length.
  /// </summary>
  public static int yk_write_device_info(SWIGTYPE_p_yubikey_st yk, byte[] buf, uint len) {
    return ykpersDLLPINVOKE.yk_write_device_info(SWIGTYPE_p_yubikey_st.getCPtr(yk), buf, len);
  }

  /// <summary>
  /// Wraps the native error-number location with the same null-on-zero rule. Reading the current
  /// code means passing the proxy to intp_value, and that number can then go to yk_strerror.
  /// </summary>
  public static SWIGTYPE_p_int _yk_errno_location() {
    IntPtr cPtr = ykpersDLLPINVOKE._yk_errno_location();
    return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_int(cPtr, false);
  }

  /// <summary>
  /// The native string result is marshalled into a managed string for errnum.
  /// </summary>
  public static string yk_strerror(int errnum) {
    return ykpersDLLPINVOKE.yk_strerror(errnum);
  }

  /// <summary>
  /// Takes no argument, so whatever it reports depends only on native state at the moment of the
  /// call.
  /// </summary>
  public static string yk_usb_strerror() {
    return ykpersDLLPINVOKE.yk_usb_strerror();
  }

  /// <summary>
  /// Forwards a 16-bit value to the native swap and returns its result unchanged.
  /// </summary>
  public static ushort yk_endian_swap_16(ushort x) {
    return ykpersDLLPINVOKE.yk_endian_swap_16(x);
  }

  /// <summary>
  /// token and key are passed as raw arrays with no lengths. arg2 is unwrapped to its native
  /// address so the parsed fields end up in that object.
  /// </summary>
  public static void yubikey_parse(byte[] token, byte[] key, yubikey_token_st arg2) {
    ykpersDLLPINVOKE.yubikey_parse(token, key, yubikey_token_st.getCPtr(arg2));
  }

  /// <summary>
  /// token is unwrapped by address and key is passed as a raw array; both are forwarded without
  /// length or null checks.
  /// </summary>
  public static void yubikey_generate(yubikey_token_st token, byte[] key, string arg2) {
    ykpersDLLPINVOKE.yubikey_generate(yubikey_token_st.getCPtr(token), key, arg2);
  }

  public static void yubikey_modhex_encode(string dst, string src, uint srcsize) {
    ykpersDLLPINVOKE.yubikey_modhex_encode(dst, src, srcsize);
  }

  public static void yubikey_modhex_decode(string dst, string src, uint dstsize) {
    ykpersDLLPINVOKE.yubikey_modhex_decode(dst, src, dstsize);
  }

  public static void yubikey_hex_encode(string dst, string src, uint srcsize) {
    ykpersDLLPINVOKE.yubikey_hex_encode(dst, src, srcsize);
  }

  public static void yubikey_hex_decode(string dst, string src, uint dstsize) {
    ykpersDLLPINVOKE.yubikey_hex_decode(dst, src, dstsize);
  }

  /// <summary>
  /// Returns the native int result unchanged; it is an int rather than a bool, so callers test it
  /// against zero.
  /// </summary>
  public static int yubikey_modhex_p(string str) {
    return ykpersDLLPINVOKE.yubikey_modhex_p(str);
  }

  /// <summary>
  /// Same int-result convention as yubikey_modhex_p.
  /// </summary>
  public static int yubikey_hex_p(string str) {
    return ykpersDLLPINVOKE.yubikey_hex_p(str);
  }

  /// <summary>
  /// buf_size is forwarded independently of buf.Length, so it must not exceed the array's length.
  /// </summary>
  public static ushort yubikey_crc16(byte[] buf, uint buf_size) {
    return ykpersDLLPINVOKE.yubikey_crc16(buf, buf_size);
  }

  /// <summary>
  /// state is a native buffer proxy, so the decrypted block is seen through that pointer rather
  /// than through a managed array. key is passed with no length.
  /// </summary>
  public static void yubikey_aes_decrypt(SWIGTYPE_p_unsigned_char state, byte[] key) {
    ykpersDLLPINVOKE.yubikey_aes_decrypt(SWIGTYPE_p_unsigned_char.getCPtr(state), key);
}

  /// <summary>
  /// Mirror of yubikey_aes_decrypt with the same argument handling, but it forwards to the native
  /// encrypt.
  /// </summary>
  public static void yubikey_aes_encrypt(SWIGTYPE_p_unsigned_char state, byte[] key) {
    ykpersDLLPINVOKE.yubikey_aes_encrypt(SWIGTYPE_p_unsigned_char.getCPtr(state), key);
}

  /// <summary>
  /// Each value below comes from a native getter call during type initialization, in textual order.
  /// If any getter throws, the type initializer fails and every later use of ykpersDLL raises
  /// TypeInitializationException. Because these fields are static readonly rather than const, they
  /// cannot be used as constant case labels or attribute arguments.
  /// </summary>
  public readonly static int SLOT_CONFIG = ykpersDLLPINVOKE.SLOT_CONFIG_get();
  public readonly static int SLOT_NAV = ykpersDLLPINVOKE.SLOT_NAV_get();
  public readonly static int SLOT_CONFIG2 = ykpersDLLPINVOKE.SLOT_CONFIG2_get();
  public readonly static int SLOT_UPDATE1 = ykpersDLLPINVOKE.SLOT_UPDATE1_get();
  public readonly static int SLOT_UPDATE2 = ykpersDLLPINVOKE.SLOT_UPDATE2_get();
  public readonly static int SLOT_SWAP = ykpersDLLPINVOKE.SLOT_SWAP_get();
  public readonly static int SLOT_NDEF = ykpersDLLPINVOKE.SLOT_NDEF_get();
  public readonly static int SLOT_NDEF2 = ykpersDLLPINVOKE.SLOT_NDEF2_get();
  public readonly static int SLOT_DEVICE_SERIAL = ykpersDLLPINVOKE.SLOT_DEVICE_SERIAL_get();
  public readonly static int SLOT_DEVICE_CONFIG = ykpersDLLPINVOKE.SLOT_DEVICE_CONFIG_get();
  public readonly static int SLOT_SCAN_MAP = ykpersDLLPINVOKE.SLOT_SCAN_MAP_get();
  public readonly static int SLOT_YK4_CAPABILITIES = ykpersDLLPINVOKE.SLOT_YK4_CAPABILITIES_get();
  public readonly static int SLOT_YK4_SET_DEVICE_INFO = ykpersDLLPINVOKE.SLOT_YK4_SET_DEVICE_INFO_get();
  public readonly static int SLOT_CHAL_OTP1 = ykpersDLLPINVOKE.SLOT_CHAL_OTP1_get();
  public readonly static int SLOT_CHAL_OTP2 = ykpersDLLPINVOKE.SLOT_CHAL_OTP2_get();
  public readonly static int SLOT_CHAL_HMAC1 = ykpersDLLPINVOKE.SLOT_CHAL_HMAC1_get();
  public readonly static int SLOT_CHAL_HMAC2 = ykpersDLLPINVOKE.SLOT_CHAL_HMAC2_get();
  /// <summary>
  /// Like all the fields here, these are plain ints with no enum type or [Flags] marking, so any
  /// masking or combining is done by the caller with bitwise operators on int.
  /// </summary>
  public readonly static int RESP_ITEM_MASK = ykpersDLLPINVOKE.RESP_ITEM_MASK_get();
  public readonly static int RESP_TIMEOUT_WAIT_MASK = ykpersDLLPINVOKE.RESP_TIMEOUT_WAIT_MASK_get();
  public readonly static int RESP_TIMEOUT_WAIT_FLAG = ykpersDLLPINVOKE.RESP_TIMEOUT_WAIT_FLAG_get();
  public readonly static int RESP_PENDING_FLAG = ykpersDLLPINVOKE.RESP_PENDING_FLAG_get();
  public readonly static int SLOT_WRITE_FLAG = ykpersDLLPINVOKE.SLOT_WRITE_FLAG_get();
  public readonly static int DUMMY_REPORT_WRITE = ykpersDLLPINVOKE.DUMMY_REPORT_WRITE_get();
  public readonly static int NEO_STARTUP_BUSY = ykpersDLLPINVOKE.NEO_STARTUP_BUSY_get();
  public readonly static int SHA1_MAX_BLOCK_SIZE = ykpersDLLPINVOKE.SHA1_MAX_BLOCK_SIZE_get();
  public readonly static int SHA1_DIGEST_SIZE = ykpersDLLPINVOKE.SHA1_DIGEST_SIZE_get();
  public readonly static int SERIAL_NUMBER_SIZE = ykpersDLLPINVOKE.SERIAL_NUMBER_SIZE_get();
  public readonly static int SLOT_DATA_SIZE = ykpersDLLPINVOKE.SLOT_DATA_SIZE_get();
  public readonly static int UID_SIZE = ykpersDLLPINVOKE.UID_SIZE_get();
  public readonly static int TICKET_ACT_HIDRPT = ykpersDLLPINVOKE.TICKET_ACT_HIDRPT_get();
  public readonly static int TICKET_CTR_MASK = ykpersDLLPINVOKE.TICKET_CTR_MASK_get();
  public readonly static int FIXED_SIZE = ykpersDLLPINVOKE.FIXED_SIZE_get();
  public readonly static int KEY_SIZE = ykpersDLLPINVOKE.KEY_SIZE_get();
  public readonly static int KEY_SIZE_OATH = ykpersDLLPINVOKE.KEY_SIZE_OATH_get();
  public readonly static int ACC_CODE_SIZE = ykpersDLLPINVOKE.ACC_CODE_SIZE_get();
  public readonly static int TKTFLAG_TAB_FIRST = ykpersDLLPINVOKE.TKTFLAG_TAB_FIRST_get();
  public readonly static int TKTFLAG_APPEND_TAB1 = ykpersDLLPINVOKE.TKTFLAG_APPEND_TAB1_get();
  public readonly static int TKTFLAG_APPEND_TAB2 = ykpersDLLPINVOKE.TKTFLAG_APPEND_TAB2_get();
  public readonly static int TKTFLAG_APPEND_DELAY1 = ykpersDLLPINVOKE.TKTFLAG_APPEND_DELAY1_get();
  public readonly static int TKTFLAG_APPEND_DELAY2 = ykpersDLLPINVOKE.TKTFLAG_APPEND_DELAY2_get();
  public readonly static int TKTFLAG_APPEND_CR = ykpersDLLPINVOKE.TKTFLAG_APPEND_CR_get();
  public readonly static int TKTFLAG_PROTECT_CFG2 = ykpersDLLPINVOKE.TKTFLAG_PROTECT_CFG2_get();
  public readonly static int CFGFLAG_SEND_REF = ykpersDLLPINVOKE.CFGFLAG_SEND_REF_get();
  public readonly static int CFGFLAG_PACING_10MS = ykpersDLLPINVOKE.CFGFLAG_PACING_10MS_get();
  public readonly static int CFGFLAG_PACING_20MS = ykpersDLLPINVOKE.CFGFLAG_PACING_20MS_get();
  public readonly static int CFGFLAG_STATIC_TICKET = ykpersDLLPINVOKE.CFGFLAG_STATIC_TICKET_get();
  public readonly static int CFGFLAG_TICKET_FIRST = ykpersDLLPINVOKE.CFGFLAG_TICKET_FIRST_get();
  public readonly static int CFGFLAG_ALLOW_HIDTRIG = ykpersDLLPINVOKE.CFGFLAG_ALLOW_HIDTRIG_get();
  public readonly static int CFGFLAG_SHORT_TICKET = ykpersDLLPINVOKE.CFGFLAG_SHORT_TICKET_get();
  public readonly static int CFGFLAG_STRONG_PW1 = ykpersDLLPINVOKE.CFGFLAG_STRONG_PW1_get();
  public readonly static int CFGFLAG_STRONG_PW2 = ykpersDLLPINVOKE.CFGFLAG_STRONG_PW2_get();
  public readonly static int CFGFLAG_MAN_UPDATE = ykpersDLLPINVOKE.CFGFLAG_MAN_UPDATE_get();
  public readonly static int TKTFLAG_OATH_HOTP = ykpersDLLPINVOKE.TKTFLAG_OATH_HOTP_get();
  public readonly static int CFGFLAG_OATH_HOTP8 = ykpersDLLPINVOKE.CFGFLAG_OATH_HOTP8_get();
  public readonly static int CFGFLAG_OATH_FIXED_MODHEX1 = ykpersDLLPINVOKE.CFGFLAG_OATH_FIXED_MODHEX1_get();
  public readonly static int CFGFLAG_OATH_FIXED_MODHEX2 = ykpersDLLPINVOKE.CFGFLAG_OATH_FIXED_MODHEX2_get();
  public readonly static int CFGFLAG_OATH_FIXED_MODHEX = ykpersDLLPINVOKE.CFGFLAG_OATH_FIXED_MODHEX_get();
  public readonly static int CFGFLAG_OATH_FIXED_MASK = ykpersDLLPINVOKE.CFGFLAG_OATH_FIXED_MASK_get();
  public readonly static int TKTFLAG_CHAL_RESP = ykpersDLLPINVOKE.TKTFLAG_CHAL_RESP_get();
  public readonly static int CFGFLAG_CHAL_YUBICO = ykpersDLLPINVOKE.CFGFLAG_CHAL_YUBICO_get();
  public readonly static int CFGFLAG_CHAL_HMAC = ykpersDLLPINVOKE.CFGFLAG_CHAL_HMAC_get();
  public readonly static int CFGFLAG_HMAC_LT64 = ykpersDLLPINVOKE.CFGFLAG_HMAC_LT64_get();
  public readonly static int CFGFLAG_CHAL_BTN_TRIG = ykpersDLLPINVOKE.CFGFLAG_CHAL_BTN_TRIG_get();
  public readonly static int EXTFLAG_SERIAL_BTN_VISIBLE = ykpersDLLPINVOKE.EXTFLAG_SERIAL_BTN_VISIBLE_get();
  public readonly static int EXTFLAG_SERIAL_USB_VISIBLE = ykpersDLLPINVOKE.EXTFLAG_SERIAL_USB_VISIBLE_get();
  public readonly static int EXTFLAG_SERIAL_API_VISIBLE = ykpersDLLPINVOKE.EXTFLAG_SERIAL_API_VISIBLE_get();
  public readonly static int EXTFLAG_USE_NUMERIC_KEYPAD = ykpersDLLPINVOKE.EXTFLAG_USE_NUMERIC_KEYPAD_get();
  public readonly static int EXTFLAG_FAST_TRIG = ykpersDLLPINVOKE.EXTFLAG_FAST_TRIG_get();
  public readonly static int EXTFLAG_ALLOW_UPDATE = ykpersDLLPINVOKE.EXTFLAG_ALLOW_UPDATE_get();
  public readonly static int EXTFLAG_DORMANT = ykpersDLLPINVOKE.EXTFLAG_DORMANT_get();
  public readonly static int EXTFLAG_LED_INV = ykpersDLLPINVOKE.EXTFLAG_LED_INV_get();
  /// <summary>
  /// These fields are read from the native side like the rest, so their values match whatever the
  /// loaded native library reports.
  /// </summary>
  public readonly static int TKTFLAG_UPDATE_MASK = ykpersDLLPINVOKE.TKTFLAG_UPDATE_MASK_get();
  public readonly static int CFGFLAG_UPDATE_MASK = ykpersDLLPINVOKE.CFGFLAG_UPDATE_MASK_get();
  public readonly static int EXTFLAG_UPDATE_MASK = ykpersDLLPINVOKE.EXTFLAG_UPDATE_MASK_get();
  public readonly static int NDEF_DATA_SIZE = ykpersDLLPINVOKE.NDEF_DATA_SIZE_get();
  public readonly static int MAX_URL = ykpersDLLPINVOKE.MAX_URL_get();
  public readonly static int SCANMOD_SHIFT = ykpersDLLPINVOKE.SCANMOD_SHIFT_get();
  public readonly static int SCANMOD_ALT_GR = ykpersDLLPINVOKE.SCANMOD_ALT_GR_get();
  public readonly static int SCANMOD_WIN = ykpersDLLPINVOKE.SCANMOD_WIN_get();
  public readonly static int NAVFLAG_INSERT_TRIG = ykpersDLLPINVOKE.NAVFLAG_INSERT_TRIG_get();
  public readonly static int NAVFLAG_APPEND_TKT = ykpersDLLPINVOKE.NAVFLAG_APPEND_TKT_get();
  public readonly static int NAVFLAG_DUAL_KEY_USAGE = ykpersDLLPINVOKE.NAVFLAG_DUAL_KEY_USAGE_get();
  public readonly static int MODE_OTP = ykpersDLLPINVOKE.MODE_OTP_get();
  public readonly static int MODE_CCID = ykpersDLLPINVOKE.MODE_CCID_get();
  public readonly static int MODE_OTP_CCID = ykpersDLLPINVOKE.MODE_OTP_CCID_get();
  public readonly static int MODE_U2F = ykpersDLLPINVOKE.MODE_U2F_get();
  public readonly static int MODE_OTP_U2F = ykpersDLLPINVOKE.MODE_OTP_U2F_get();
  public readonly static int MODE_U2F_CCID = ykpersDLLPINVOKE.MODE_U2F_CCID_get();
  public readonly static int MODE_OTP_U2F_CCID = ykpersDLLPINVOKE.MODE_OTP_U2F_CCID_get();
  public readonly static int MODE_MASK = ykpersDLLPINVOKE.MODE_MASK_get();
  public readonly static int MODE_FLAG_EJECT = ykpersDLLPINVOKE.MODE_FLAG_EJECT_get();
  public readonly static int DEFAULT_CHAL_TIMEOUT = ykpersDLLPINVOKE.DEFAULT_CHAL_TIMEOUT_get();
  /// <summary>
  /// Held as a managed string read once at initialization, unlike the SWIGTYPE_p_unsigned_char that
  /// yk_write_scan_map takes.
  /// </summary>
  public readonly static string SCAN_MAP = ykpersDLLPINVOKE.SCAN_MAP_get();
  public readonly static int SHIFT_FLAG = ykpersDLLPINVOKE.SHIFT_FLAG_get();
  public readonly static int CONFIG1_VALID = ykpersDLLPINVOKE.CONFIG1_VALID_get();
  public readonly static int CONFIG2_VALID = ykpersDLLPINVOKE.CONFIG2_VALID_get();
  public readonly static int CONFIG1_TOUCH = ykpersDLLPINVOKE.CONFIG1_TOUCH_get();
  public readonly static int CONFIG2_TOUCH = ykpersDLLPINVOKE.CONFIG2_TOUCH_get();
  public readonly static int CONFIG_LED_INV = ykpersDLLPINVOKE.CONFIG_LED_INV_get();
  public readonly static int CONFIG_STATUS_MASK = ykpersDLLPINVOKE.CONFIG_STATUS_MASK_get();
  /// <summary>
  /// Read once at initialization, like SCAN_MAP. As a readonly field, the reference never changes
  /// afterwards.
  /// </summary>
  public readonly static string MODHEX_MAP = ykpersDLLPINVOKE.MODHEX_MAP_get();
  /// <summary>
  /// The vendor and product ids are runtime values, so comparisons against the results of
  /// yk_get_key_vid_pid must use == rather than switch patterns that need constants.
  /// </summary>
  public readonly static int YUBICO_VID = ykpersDLLPINVOKE.YUBICO_VID_get();
  public readonly static int YUBIKEY_PID = ykpersDLLPINVOKE.YUBIKEY_PID_get();
  public readonly static int NEO_OTP_PID = ykpersDLLPINVOKE.NEO_OTP_PID_get();
  public readonly static int NEO_OTP_CCID_PID = ykpersDLLPINVOKE.NEO_OTP_CCID_PID_get();
  public readonly static int NEO_CCID_PID = ykpersDLLPINVOKE.NEO_CCID_PID_get();
  public readonly static int NEO_U2F_PID = ykpersDLLPINVOKE.NEO_U2F_PID_get();
  public readonly static int NEO_OTP_U2F_PID = ykpersDLLPINVOKE.NEO_OTP_U2F_PID_get();
  public readonly static int NEO_U2F_CCID_PID = ykpersDLLPINVOKE.NEO_U2F_CCID_PID_get();
  public readonly static int NEO_OTP_U2F_CCID_PID = ykpersDLLPINVOKE.NEO_OTP_U2F_CCID_PID_get();
  public readonly static int YK4_OTP_PID = ykpersDLLPINVOKE.YK4_OTP_PID_get();
  public readonly static int YK4_U2F_PID = ykpersDLLPINVOKE.YK4_U2F_PID_get();
  public readonly static int YK4_OTP_U2F_PID = ykpersDLLPINVOKE.YK4_OTP_U2F_PID_get();
  public readonly static int YK4_CCID_PID = ykpersDLLPINVOKE.YK4_CCID_PID_get();
  public readonly static int YK4_OTP_CCID_PID = ykpersDLLPINVOKE.YK4_OTP_CCID_PID_get();
  public readonly static int YK4_U2F_CCID_PID = ykpersDLLPINVOKE.YK4_U2F_CCID_PID_get();
  public readonly static int YK4_OTP_U2F_CCID_PID = ykpersDLLPINVOKE.YK4_OTP_U2F_CCID_PID_get();
  public readonly static int PLUS_U2F_OTP_PID = ykpersDLLPINVOKE.PLUS_U2F_OTP_PID_get();
  /// <summary>
  /// These are plain ints fetched from the native side; how they relate to the capabilities buffer
  /// filled by yk_get_capabilities is not encoded here.
  /// </summary>
  public readonly static int YK4_CAPA_TAG = ykpersDLLPINVOKE.YK4_CAPA_TAG_get();
  public readonly static int YK4_SERIAL_TAG = ykpersDLLPINVOKE.YK4_SERIAL_TAG_get();
  public readonly static int YK4_CAPA1_OTP = ykpersDLLPINVOKE.YK4_CAPA1_OTP_get();
  public readonly static int YK4_CAPA1_U2F = ykpersDLLPINVOKE.YK4_CAPA1_U2F_get();
  public readonly static int YK4_CAPA1_CCID = ykpersDLLPINVOKE.YK4_CAPA1_CCID_get();
  public readonly static int YK4_CAPA1_OPGP = ykpersDLLPINVOKE.YK4_CAPA1_OPGP_get();
  public readonly static int YK4_CAPA1_PIV = ykpersDLLPINVOKE.YK4_CAPA1_PIV_get();
  public readonly static int YK4_CAPA1_OATH = ykpersDLLPINVOKE.YK4_CAPA1_OATH_get();
  /// <summary>
  /// The error numbers are the values to compare with the number read through _yk_errno_location
  /// and intp_value. They are also the numbers yk_strerror takes.
  /// </summary>
  public readonly static int YK_EUSBERR = ykpersDLLPINVOKE.YK_EUSBERR_get();
  public readonly static int YK_EWRONGSIZ = ykpersDLLPINVOKE.YK_EWRONGSIZ_get();
  public readonly static int YK_EWRITEERR = ykpersDLLPINVOKE.YK_EWRITEERR_get();
  public readonly static int YK_ETIMEOUT = ykpersDLLPINVOKE.YK_ETIMEOUT_get();
  public readonly static int YK_ENOKEY = ykpersDLLPINVOKE.YK_ENOKEY_get();
  public readonly static int YK_EFIRMWARE = ykpersDLLPINVOKE.YK_EFIRMWARE_get();
  public readonly static int YK_ENOMEM = ykpersDLLPINVOKE.YK_ENOMEM_get();
  public readonly static int YK_ENOSTATUS = ykpersDLLPINVOKE.YK_ENOSTATUS_get();
  public readonly static int YK_ENOTYETIMPL = ykpersDLLPINVOKE.YK_ENOTYETIMPL_get();
  public readonly static int YK_ECHECKSUM = ykpersDLLPINVOKE.YK_ECHECKSUM_get();
  public readonly static int YK_EWOULDBLOCK = ykpersDLLPINVOKE.YK_EWOULDBLOCK_get();
  public readonly static int YK_EINVALIDCMD = ykpersDLLPINVOKE.YK_EINVALIDCMD_get();
  public readonly static int YK_EMORETHANONE = ykpersDLLPINVOKE.YK_EMORETHANONE_get();
  public readonly static int YK_ENODATA = ykpersDLLPINVOKE.YK_ENODATA_get();
  /// <summary>
  /// Fetched from the native side like the others, so code that combines it with other values sees
  /// the loaded library's own number.
  /// </summary>
  public readonly static int YK_FLAG_MAYBLOCK = ykpersDLLPINVOKE.YK_FLAG_MAYBLOCK_get();
  public readonly static int YK_CRC_OK_RESIDUAL = ykpersDLLPINVOKE.YK_CRC_OK_RESIDUAL_get();
  /// <summary>
  /// The size fields below are ints read at runtime. Buffers passed to the aes, parse and crc
  /// methods above are not checked against them by this class.
  /// </summary>
  public readonly static int YUBIKEY_BLOCK_SIZE = ykpersDLLPINVOKE.YUBIKEY_BLOCK_SIZE_get();
  public readonly static int YUBIKEY_KEY_SIZE = ykpersDLLPINVOKE.YUBIKEY_KEY_SIZE_get();
  public readonly static int YUBIKEY_UID_SIZE = ykpersDLLPINVOKE.YUBIKEY_UID_SIZE_get();
  public readonly static int YUBIKEY_OTP_SIZE = ykpersDLLPINVOKE.YUBIKEY_OTP_SIZE_get();
  public readonly static string YUBIKEY_MODHEX_MAP = ykpersDLLPINVOKE.YUBIKEY_MODHEX_MAP_get();
  /// <summary>
  /// The last field initialized, so it is read only after every getter above has run without
  /// throwing.
  /// </summary>
  public readonly static int YUBIKEY_CRC_OK_RESIDUE = ykpersDLLPINVOKE.YUBIKEY_CRC_OK_RESIDUE_get();
}
