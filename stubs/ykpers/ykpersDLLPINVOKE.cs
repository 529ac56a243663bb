/*
 * Stand-in for ykpersDLLPINVOKE, the P/Invoke class SWIG generates for the binding ykpersDLL, and
 * for all that lies behind it: the SWIG C wrapper, Yubico's libykpers-1 and libyubikey, and the
 * YubiKey on USB. It emulates ONE YubiKey, kept in the text file named by YKPERS_KEY_FILE: the key
 * is plugged in while that file exists (no variable or no file: no key); moving the file away
 * pulls it and moving it back plugs it in again; a file with another serial is another key. The
 * emulated key keeps its state in that file, one "name value" a line; only serial is needed:
 *   serial 1000001      firmware 5.1.2 (the default)      seq 3 (programming sequence)
 *   slot1 <104 hex>     the 52-byte configuration stored in slot 1 (slot2 likewise; none: empty)
 *   counter1 2          usage counter of slot 1's OTPs (counter2 likewise)
 *   mode 06             USB mode (firmware 3 and 4)       caps 023b  enabled USB capabilities (5)
 * As libykpers, a slot write sends the configuration with its CRC and the access code given, and
 * succeeds when pgmSeq moved; as the key, it refuses a write whose code is not the one the slot
 * holds or whose CRC fails, and keeps pgmSeq at 0 once both slots are empty. A handle dies once
 * its key is seen pulled or swapped. Structs are native memory of the packed C sizes, read at the
 * C offsets.
 * EmulatedYubiKey.Touch(slot) gives what the key types when touched: public id, OTP, TAB/CR.
 * Functions whose output would be a string, and the larger ones KeyProgrammer never calls (NDEF,
 * scan map, challenge-response, raw reads), throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

public class EmulatedYubiKey
{
    internal const int CONFIG_SIZE = 52;
    private const int UID = 16, KEY = 22, ACC_CODE = 38, FIXED_SIZE = 44, TKT_FLAGS = 46;
    private static readonly int[] NeoPids = { 0x0110, 0x0112, 0x0111, 0x0113, 0x0114, 0x0115, 0x0116 };
    private static readonly int[] Yk4Pids = { 0x0401, 0x0404, 0x0405, 0x0402, 0x0403, 0x0406, 0x0407 };
    /// <summary>USB mode by enabled interfaces, bit 1 OTP, 2 FIDO, 4 CCID (firmware 5).</summary>
    private static readonly byte[] ModeOfInterfaces = { 0, 0, 3, 4, 1, 2, 5, 6 };

    private readonly string path;
    private readonly Dictionary<string, string> values;

    private EmulatedYubiKey(string path, Dictionary<string, string> values)
    {
        this.path = path;
        this.values = values;
    }

    /// <summary>
    /// The key plugged in now, or null.
    /// </summary>
    internal static EmulatedYubiKey Plugged()
    {
        string path = Environment.GetEnvironmentVariable("YKPERS_KEY_FILE");
        try
        {
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] pair = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length == 2) values[pair[0]] = pair[1].Trim();
            }
            return new EmulatedYubiKey(path, values);
        }
        catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal uint Serial => uint.Parse(values["serial"]);
    private byte[] Firmware => Get("firmware", "5.1.2").Split('.').Select(byte.Parse).ToArray();
    private byte Sequence => byte.Parse(Get("seq", "0"));
    private byte[] Capabilities => Hex(Get("caps", "023b"));

    private string Get(string name, string fallback)
    {
        string value;
        return values.TryGetValue(name, out value) ? value : fallback;
    }

    internal byte[] Slot(int slot)
    {
        string hex = Get("slot" + slot, "");
        return hex.Length == 0 ? null : Hex(hex);
    }

    /// <summary>
    /// The 6 status bytes: version, pgmSeq, touchLevel with CONFIG1_VALID and CONFIG2_VALID.
    /// </summary>
    internal byte[] Status()
    {
        byte[] firmware = Firmware;
        int touchLevel = (Slot(1) != null ? 1 : 0) | (Slot(2) != null ? 2 : 0);
        return new byte[] { firmware[0], firmware[1], firmware[2], Sequence, (byte)touchLevel, 0 };
    }

    internal int ProductId()
    {
        byte major = Firmware[0];
        if (major < 3) return 0x0010;
        int mode = Convert.ToInt32(Get("mode", "06"), 16) & 7;
        if (major >= 5)
        {
            byte[] caps = Capabilities;
            mode = ModeOfInterfaces[(caps[1] & 1) | ((caps[0] | caps[1]) & 2) | ((caps[1] & 0x38) != 0 ? 4 : 0)];
        }
        return (major == 3 ? NeoPids : Yk4Pids)[mode];
    }

    /// <summary>
    /// The capability TLVs after their length byte: supported (1), serial (2), enabled (3).
    /// </summary>
    internal byte[] CapabilityData()
    {
        byte[] serial = BitConverter.GetBytes(Serial).Reverse().ToArray();
        byte[] tlvs = new byte[] { 1, 2, 2, 0x3b, 2, 4 }.Concat(serial).Concat(new byte[] { 3, 2 }).Concat(Capabilities).ToArray();
        return new[] { (byte)tlvs.Length }.Concat(tlvs).ToArray();
    }

    /// <summary>
    /// What the key does with a write to one of its slots; writes it refuses or does not know
    /// leave it as it was.
    /// </summary>
    internal void Write(int command, byte[] buffer)
    {
        byte major = Firmware[0];
        if (command == 0x01 || command == 0x03)
        {
            int slot = command == 0x01 ? 1 : 2;
            byte[] config = buffer.Take(CONFIG_SIZE).ToArray();
            byte[] stored = Slot(slot);
            if (stored != null && stored.Skip(ACC_CODE).Take(6).Any(b => b != 0)
                && !stored.Skip(ACC_CODE).Take(6).SequenceEqual(buffer.Skip(CONFIG_SIZE).Take(6)))
                return;
            if (config.All(b => b == 0))
                values.Remove("slot" + slot);
            else if (ykpersDLLPINVOKE.Crc16(config, CONFIG_SIZE) == 0xf0b8)
                values["slot" + slot] = ToHex(config);
            else
                return;
            values["counter" + slot] = "0";
        }
        else if (command == 0x11 && major >= 3)
            values["mode"] = buffer[0].ToString("x2");
        else if (command == 0x15 && major >= 5 && buffer[1] == 3 && buffer[2] == 2)
            values["caps"] = ToHex(buffer.Skip(3).Take(2).ToArray());
        else
            return;
        values["seq"] = (Slot(1) == null && Slot(2) == null ? 0 : (Sequence + 1) & 0xff).ToString();
        Save();
    }

    /// <summary>
    /// What the plugged-in key types when its slot is touched: the public id and a Yubico OTP in
    /// modhex, then TAB and/or CR as the slot says; nothing from an empty or challenge-response
    /// slot. Each touch counts as one power-up: usage counter + 1, session counter 0.
    /// </summary>
    public static string Touch(int slot)
    {
        EmulatedYubiKey key = Plugged();
        byte[] config = key?.Slot(slot);
        if (config == null || (config[TKT_FLAGS] & 0x40) != 0) return "";
        int counter = int.Parse(key.Get("counter" + slot, "0")) + 1;
        key.values["counter" + slot] = counter.ToString();
        key.Save();
        byte[] token = new byte[16];
        Array.Copy(config, UID, token, 0, 6);
        token[6] = (byte)counter;
        token[7] = (byte)(counter >> 8);
        using (var random = RandomNumberGenerator.Create())
        {
            byte[] timestampAndRandom = new byte[6];
            random.GetBytes(timestampAndRandom);
            Array.Copy(timestampAndRandom, 0, token, 8, 3);
            Array.Copy(timestampAndRandom, 3, token, 12, 2);
        }
        ushort crc = (ushort)~ykpersDLLPINVOKE.Crc16(token, 14);
        token[14] = (byte)crc;
        token[15] = (byte)(crc >> 8);
        string typed = ModHex(config.Take(config[FIXED_SIZE]).ToArray())
            + ModHex(ykpersDLLPINVOKE.Aes(token, config.Skip(KEY).Take(16).ToArray(), true));
        return typed + ((config[TKT_FLAGS] & 0x04) != 0 ? "\t" : "") + ((config[TKT_FLAGS] & 0x20) != 0 ? "\r" : "");
    }

    private void Save()
    {
        File.WriteAllLines(path, values.Select(pair => pair.Key + " " + pair.Value));
    }

    private static string ModHex(byte[] bytes)
    {
        var text = new StringBuilder();
        foreach (byte b in bytes)
            text.Append("cbdefghijklnrtuv"[b >> 4]).Append("cbdefghijklnrtuv"[b & 15]);
        return text.ToString();
    }

    private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    private static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
}

internal static class ykpersDLLPINVOKE
{
  private static readonly IntPtr errno = Allocate(4);
  private static readonly string[] errorTexts = { null, "USB error", "wrong size", "write error", "timeout",
    "no yubikey present", "unsupported firmware version", "out of memory", "no status structure given",
    "not yet implemented", "checksum mismatch", "operation would block", "invalid command for operation",
    "expected only one YubiKey but several present", "no data returned from device" };
  /// <summary>Open handles: the serial each was opened on and the plug-in it belongs to.</summary>
  private static readonly Dictionary<IntPtr, Tuple<uint, int>> handles = new Dictionary<IntPtr, Tuple<uint, int>>();
  /// <summary>Counts the times the key was seen pulled; a handle of an earlier plug-in is dead.</summary>
  private static int plugIn;

  private static IntPtr Allocate(int size)
  {
    IntPtr p = Marshal.AllocHGlobal(size);
    Marshal.Copy(new byte[size], 0, p, size);
    return p;
  }

  private static byte[] Read(HandleRef p, int offset, int length)
  {
    byte[] bytes = new byte[length];
    Marshal.Copy(IntPtr.Add(p.Handle, offset), bytes, 0, length);
    return bytes;
  }

  /// <summary>
  /// The C setter copies the whole field; a shorter array is zero-filled, null changes nothing.
  /// </summary>
  private static void Write(HandleRef p, int offset, int length, byte[] value)
  {
    if (value == null) return;
    byte[] bytes = new byte[length];
    Array.Copy(value, bytes, Math.Min(value.Length, length));
    Marshal.Copy(bytes, 0, IntPtr.Add(p.Handle, offset), length);
  }

  private static int Fail(int error)
  {
    Marshal.WriteInt32(errno, error);
    return 0;
  }

  private static NotSupportedException NotEmulated() => new NotSupportedException("Not emulated by the ykpers stand-in.");

  /// <summary>
  /// The key behind an open handle, or null (yk_errno set) when it was pulled or swapped since.
  /// </summary>
  private static EmulatedYubiKey Key(HandleRef k)
  {
    lock (handles)
    {
      EmulatedYubiKey key = EmulatedYubiKey.Plugged();
      if (key == null) plugIn++;
      Tuple<uint, int> opened;
      if (key != null && handles.TryGetValue(k.Handle, out opened) && opened.Item1 == key.Serial && opened.Item2 == plugIn)
        return key;
      Fail(0x01);
      return null;
    }
  }

  internal static ushort Crc16(byte[] buffer, uint length)
  {
    int crc = 0xffff;
    for (int i = 0; i < length; i++)
    {
      crc ^= buffer[i];
      for (int bit = 0; bit < 8; bit++)
        crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
    }
    return (ushort)crc;
  }

  internal static byte[] Aes(byte[] block, byte[] key, bool encrypt)
  {
    using (var aes = System.Security.Cryptography.Aes.Create())
    {
      aes.Mode = CipherMode.ECB;
      aes.Padding = PaddingMode.None;
      using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(key, null) : aes.CreateDecryptor(key, null))
        return transform.TransformFinalBlock(block, 0, 16);
    }
  }

  /// <summary>
  /// libykpers' write-and-verify: note pgmSeq, write, read the status again; a write succeeds when
  /// pgmSeq moved, or when both slots are now empty with pgmSeq 0.
  /// </summary>
  private static int WriteAndVerify(HandleRef k, int command, byte[] buffer)
  {
    EmulatedYubiKey key = Key(k);
    if (key == null) return 0;
    byte sequence = key.Status()[3];
    key.Write(command, buffer);
    key = Key(k);
    if (key == null) return 0;
    byte[] status = key.Status();
    Fail(0x03);
    return ((status[4] & 3) == 0 && status[3] == 0) || status[3] != sequence ? 1 : 0;
  }

  internal static IntPtr _yk_errno_location() => errno;
  internal static IntPtr new_intp() => Allocate(4);
  internal static IntPtr copy_intp(int value)
  {
    IntPtr p = Allocate(4);
    Marshal.WriteInt32(p, value);
    return p;
  }
  internal static void delete_intp(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static void intp_assign(HandleRef p, int value) => Marshal.WriteInt32(p.Handle, value);
  internal static int intp_value(HandleRef p) => Marshal.ReadInt32(p.Handle);

  /// <summary>
  /// Succeeds without starting anything, where libykpers' yk_init starts its USB backend;
  /// yk_release below likewise releases nothing.
  /// </summary>
  internal static int yk_init() => 1;
  internal static int yk_release() => 1;

  internal static IntPtr yk_open_first_key()
  {
    lock (handles)
    {
      EmulatedYubiKey key = EmulatedYubiKey.Plugged();
      if (key == null)
      {
        plugIn++;
        Fail(0x05);
        return IntPtr.Zero;
      }
      IntPtr handle = Allocate(1);
      handles[handle] = Tuple.Create(key.Serial, plugIn);
      return handle;
    }
  }

  internal static IntPtr yk_open_key(int index)
  {
    // Only index 0 opens a key here, where libykpers opens the key at any index among several
    // plugged in.
    if (index == 0) return yk_open_first_key();
    Fail(0x05);
    return IntPtr.Zero;
  }
  /// <summary>
  /// Throws here, where libykpers opens the key at that index among those matching the vendor id
  /// and product ids.
  /// </summary>
  internal static IntPtr yk_open_key_vid_pid(int vid, int[] pids, uint pidCount, int index) => throw NotEmulated();

  internal static int yk_close_key(HandleRef k)
  {
    lock (handles)
    {
      if (!handles.Remove(k.Handle)) return Fail(0x01);
      Marshal.FreeHGlobal(k.Handle);
      return 1;
    }
  }

  internal static int yk_get_status(HandleRef k, HandleRef status)
  {
    EmulatedYubiKey key = Key(k);
    if (key == null) return 0;
    Marshal.Copy(key.Status(), 0, status.Handle, 6);
    return 1;
  }

  internal static int yk_check_firmware_version(HandleRef k)
  {
    IntPtr status = Allocate(6);
    try
    {
      return yk_get_status(k, new HandleRef(null, status)) == 0 ? 0 : yk_check_firmware_version2(new HandleRef(null, status));
    }
    finally
    {
      Marshal.FreeHGlobal(status);
    }
  }

  internal static int yk_check_firmware_version2(HandleRef status)
  {
    byte major = Marshal.ReadByte(status.Handle);
    return major >= 1 && major <= 5 ? 1 : Fail(0x06);
  }

  internal static int yk_get_serial(HandleRef k, byte slot, uint flags, out uint serial)
  {
    EmulatedYubiKey key = Key(k);
    serial = key == null ? 0 : key.Serial;
    return key == null ? 0 : 1;
  }

  /// <summary>
  /// Throws here, where libykpers polls the key's status until the masked bits match or maxTime
  /// runs out.
  /// </summary>
  internal static int yk_wait_for_key_status(HandleRef k, byte slot, uint flags, uint maxTime, bool logicAnd, byte mask, HandleRef lastData) => throw NotEmulated();
  internal static int yk_read_response_from_key(HandleRef k, byte slot, uint flags, byte[] buffer, uint bufferSize, uint expectBytes, out uint bytesRead) => throw NotEmulated();

  /// <summary>
  /// As libykpers: the CRC goes into cfg (whose absence erases the slot), the access code given
  /// follows the 52 configuration bytes.
  /// </summary>
  internal static int yk_write_command(HandleRef k, HandleRef cfg, byte command, byte[] accessCode)
  {
    byte[] buffer = new byte[EmulatedYubiKey.CONFIG_SIZE + 6];
    if (cfg.Handle != IntPtr.Zero)
    {
      config_st_crc_set(cfg, (ushort)~Crc16(Read(cfg, 0, EmulatedYubiKey.CONFIG_SIZE), EmulatedYubiKey.CONFIG_SIZE - 2));
      Marshal.Copy(cfg.Handle, buffer, 0, EmulatedYubiKey.CONFIG_SIZE);
    }
    if (accessCode != null) Array.Copy(accessCode, 0, buffer, EmulatedYubiKey.CONFIG_SIZE, 6);
    return WriteAndVerify(k, command, buffer);
  }

  internal static int yk_write_config(HandleRef k, HandleRef cfg, int confnum, byte[] accessCode)
  {
    if (confnum != 1 && confnum != 2) return Fail(0x0c);
    return yk_write_command(k, cfg, (byte)(confnum == 1 ? 0x01 : 0x03), accessCode);
  }

  internal static int yk_write_ndef(HandleRef k, HandleRef ndef) => throw NotEmulated();
  internal static int yk_write_ndef2(HandleRef k, HandleRef ndef, int confnum) => throw NotEmulated();
  internal static int yk_write_device_config(HandleRef k, HandleRef deviceConfig) => WriteAndVerify(k, 0x11, Read(deviceConfig, 0, 4));
  internal static int yk_write_scan_map(HandleRef k, HandleRef scanMap) => throw NotEmulated();

  internal static int yk_write_to_key(HandleRef k, byte slot, byte[] buffer, int count)
  {
    EmulatedYubiKey key = Key(k);
    key?.Write(slot, buffer.Take(count).ToArray());
    return key == null ? 0 : 1;
  }

  internal static int yk_challenge_response(HandleRef k, byte command, int mayBlock, uint challengeLength, byte[] challenge, uint responseLength, byte[] response) => throw NotEmulated();
  internal static int yk_force_key_update(HandleRef k) => throw NotEmulated();

  internal static int yk_get_key_vid_pid(HandleRef k, out int vid, out int pid)
  {
    EmulatedYubiKey key = Key(k);
    vid = key == null ? 0 : 0x1050;
    pid = key == null ? 0 : key.ProductId();
    return key == null ? 0 : 1;
  }

  internal static int yk_get_capabilities(HandleRef k, byte slot, uint flags, byte[] capabilities, ref uint length)
  {
    EmulatedYubiKey key = Key(k);
    if (key == null) return 0;
    byte[] data = key.CapabilityData();
    if (data.Length > length) return Fail(0x02);
    Array.Copy(data, capabilities, data.Length);
    length = (uint)data.Length;
    return 1;
  }

  internal static int yk_write_device_info(HandleRef k, byte[] buffer, uint length) => WriteAndVerify(k, 0x15, buffer.Take((int)length).ToArray());

  internal static string yk_strerror(int error) => error >= 0 && error < errorTexts.Length ? errorTexts[error] : null;
  /// <summary>
  /// A fixed text here whatever happened, where libykpers describes the last error of its USB
  /// backend.
  /// </summary>
  internal static string yk_usb_strerror() => "No such device (it may have been disconnected)";
  internal static ushort yk_endian_swap_16(ushort x) => BitConverter.IsLittleEndian ? x : (ushort)((x << 8) | (x >> 8));

  internal static void yubikey_parse(byte[] token, byte[] key, HandleRef outToken) => throw NotEmulated();
  internal static void yubikey_generate(HandleRef token, byte[] key, string output) => throw NotEmulated();
  internal static void yubikey_modhex_encode(string destination, string source, uint sourceSize) => throw NotEmulated();
  internal static void yubikey_modhex_decode(string destination, string source, uint destinationSize) => throw NotEmulated();
  internal static void yubikey_hex_encode(string destination, string source, uint sourceSize) => throw NotEmulated();
  internal static void yubikey_hex_decode(string destination, string source, uint destinationSize) => throw NotEmulated();
  internal static int yubikey_modhex_p(string text) => text.All(c => "cbdefghijklnrtuv".IndexOf(c) >= 0) ? 1 : 0;
  internal static int yubikey_hex_p(string text) => text.All(c => "0123456789abcdef".IndexOf(c) >= 0) ? 1 : 0;
  internal static ushort yubikey_crc16(byte[] buffer, uint size) => Crc16(buffer, size);
  internal static void yubikey_aes_decrypt(HandleRef state, byte[] key) => Marshal.Copy(Aes(ReadBlock(state), key, false), 0, state.Handle, 16);
  internal static void yubikey_aes_encrypt(HandleRef state, byte[] key) => Marshal.Copy(Aes(ReadBlock(state), key, true), 0, state.Handle, 16);
  private static byte[] ReadBlock(HandleRef state) => Read(state, 0, 16);

  internal static int SLOT_CONFIG_get() => 0x1;
  internal static int SLOT_NAV_get() => 0x2;
  internal static int SLOT_CONFIG2_get() => 0x3;
  internal static int SLOT_UPDATE1_get() => 0x4;
  internal static int SLOT_UPDATE2_get() => 0x5;
  internal static int SLOT_SWAP_get() => 0x6;
  internal static int SLOT_NDEF_get() => 0x8;
  internal static int SLOT_NDEF2_get() => 0x9;
  internal static int SLOT_DEVICE_SERIAL_get() => 0x10;
  internal static int SLOT_DEVICE_CONFIG_get() => 0x11;
  internal static int SLOT_SCAN_MAP_get() => 0x12;
  internal static int SLOT_YK4_CAPABILITIES_get() => 0x13;
  internal static int SLOT_YK4_SET_DEVICE_INFO_get() => 0x15;
  internal static int SLOT_CHAL_OTP1_get() => 0x20;
  internal static int SLOT_CHAL_OTP2_get() => 0x28;
  internal static int SLOT_CHAL_HMAC1_get() => 0x30;
  internal static int SLOT_CHAL_HMAC2_get() => 0x38;
  internal static int RESP_ITEM_MASK_get() => 0x7;
  internal static int RESP_TIMEOUT_WAIT_MASK_get() => 0x1f;
  internal static int RESP_TIMEOUT_WAIT_FLAG_get() => 0x20;
  internal static int RESP_PENDING_FLAG_get() => 0x40;
  internal static int SLOT_WRITE_FLAG_get() => 0x80;
  internal static int DUMMY_REPORT_WRITE_get() => 0x8f;
  internal static int NEO_STARTUP_BUSY_get() => 0x9f;
  internal static int SHA1_MAX_BLOCK_SIZE_get() => 0x40;
  internal static int SHA1_DIGEST_SIZE_get() => 0x14;
  internal static int SERIAL_NUMBER_SIZE_get() => 0x4;
  internal static int SLOT_DATA_SIZE_get() => 0x40;
  internal static int UID_SIZE_get() => 0x6;
  internal static int TICKET_ACT_HIDRPT_get() => 0x8000;
  internal static int TICKET_CTR_MASK_get() => 0x7fff;
  internal static int FIXED_SIZE_get() => 0x10;
  internal static int KEY_SIZE_get() => 0x10;
  internal static int KEY_SIZE_OATH_get() => 0x14;
  internal static int ACC_CODE_SIZE_get() => 0x6;
  internal static int TKTFLAG_TAB_FIRST_get() => 0x1;
  internal static int TKTFLAG_APPEND_TAB1_get() => 0x2;
  internal static int TKTFLAG_APPEND_TAB2_get() => 0x4;
  internal static int TKTFLAG_APPEND_DELAY1_get() => 0x8;
  internal static int TKTFLAG_APPEND_DELAY2_get() => 0x10;
  internal static int TKTFLAG_APPEND_CR_get() => 0x20;
  internal static int TKTFLAG_PROTECT_CFG2_get() => 0x80;
  internal static int CFGFLAG_SEND_REF_get() => 0x1;
  internal static int CFGFLAG_PACING_10MS_get() => 0x4;
  internal static int CFGFLAG_PACING_20MS_get() => 0x8;
  internal static int CFGFLAG_STATIC_TICKET_get() => 0x20;
  internal static int CFGFLAG_TICKET_FIRST_get() => 0x2;
  internal static int CFGFLAG_ALLOW_HIDTRIG_get() => 0x10;
  internal static int CFGFLAG_SHORT_TICKET_get() => 0x2;
  internal static int CFGFLAG_STRONG_PW1_get() => 0x10;
  internal static int CFGFLAG_STRONG_PW2_get() => 0x40;
  internal static int CFGFLAG_MAN_UPDATE_get() => 0x80;
  internal static int TKTFLAG_OATH_HOTP_get() => 0x40;
  internal static int CFGFLAG_OATH_HOTP8_get() => 0x2;
  internal static int CFGFLAG_OATH_FIXED_MODHEX1_get() => 0x10;
  internal static int CFGFLAG_OATH_FIXED_MODHEX2_get() => 0x40;
  internal static int CFGFLAG_OATH_FIXED_MODHEX_get() => 0x50;
  internal static int CFGFLAG_OATH_FIXED_MASK_get() => 0x50;
  internal static int TKTFLAG_CHAL_RESP_get() => 0x40;
  internal static int CFGFLAG_CHAL_YUBICO_get() => 0x20;
  internal static int CFGFLAG_CHAL_HMAC_get() => 0x22;
  internal static int CFGFLAG_HMAC_LT64_get() => 0x4;
  internal static int CFGFLAG_CHAL_BTN_TRIG_get() => 0x8;
  internal static int EXTFLAG_SERIAL_BTN_VISIBLE_get() => 0x1;
  internal static int EXTFLAG_SERIAL_USB_VISIBLE_get() => 0x2;
  internal static int EXTFLAG_SERIAL_API_VISIBLE_get() => 0x4;
  internal static int EXTFLAG_USE_NUMERIC_KEYPAD_get() => 0x8;
  internal static int EXTFLAG_FAST_TRIG_get() => 0x10;
  internal static int EXTFLAG_ALLOW_UPDATE_get() => 0x20;
  internal static int EXTFLAG_DORMANT_get() => 0x40;
  internal static int EXTFLAG_LED_INV_get() => 0x80;
  internal static int TKTFLAG_UPDATE_MASK_get() => 0x3f;
  internal static int CFGFLAG_UPDATE_MASK_get() => 0xc;
  internal static int EXTFLAG_UPDATE_MASK_get() => 0xff;
  internal static int NDEF_DATA_SIZE_get() => 0x36;
  internal static int MAX_URL_get() => 0x30;
  internal static int SCANMOD_SHIFT_get() => 0x80;
  internal static int SCANMOD_ALT_GR_get() => 0x1;
  internal static int SCANMOD_WIN_get() => 0x2;
  internal static int NAVFLAG_INSERT_TRIG_get() => 0x1;
  internal static int NAVFLAG_APPEND_TKT_get() => 0x2;
  internal static int NAVFLAG_DUAL_KEY_USAGE_get() => 0x4;
  internal static int MODE_OTP_get() => 0x0;
  internal static int MODE_CCID_get() => 0x1;
  internal static int MODE_OTP_CCID_get() => 0x2;
  internal static int MODE_U2F_get() => 0x3;
  internal static int MODE_OTP_U2F_get() => 0x4;
  internal static int MODE_U2F_CCID_get() => 0x5;
  internal static int MODE_OTP_U2F_CCID_get() => 0x6;
  internal static int MODE_MASK_get() => 0x7;
  internal static int MODE_FLAG_EJECT_get() => 0x80;
  internal static int DEFAULT_CHAL_TIMEOUT_get() => 0xf;
  internal static string SCAN_MAP_get() => "cbdefghijklnrtuvCBDEFGHIJKLNRTUV0123456789!\t\r";
  internal static int SHIFT_FLAG_get() => 0x80;
  internal static int CONFIG1_VALID_get() => 0x1;
  internal static int CONFIG2_VALID_get() => 0x2;
  internal static int CONFIG1_TOUCH_get() => 0x4;
  internal static int CONFIG2_TOUCH_get() => 0x8;
  internal static int CONFIG_LED_INV_get() => 0x10;
  internal static int CONFIG_STATUS_MASK_get() => 0x1f;
  internal static string MODHEX_MAP_get() => "cbdefghijklnrtuv";
  internal static int YUBICO_VID_get() => 0x1050;
  internal static int YUBIKEY_PID_get() => 0x10;
  internal static int NEO_OTP_PID_get() => 0x110;
  internal static int NEO_OTP_CCID_PID_get() => 0x111;
  internal static int NEO_CCID_PID_get() => 0x112;
  internal static int NEO_U2F_PID_get() => 0x113;
  internal static int NEO_OTP_U2F_PID_get() => 0x114;
  internal static int NEO_U2F_CCID_PID_get() => 0x115;
  internal static int NEO_OTP_U2F_CCID_PID_get() => 0x116;
  internal static int YK4_OTP_PID_get() => 0x401;
  internal static int YK4_U2F_PID_get() => 0x402;
  internal static int YK4_OTP_U2F_PID_get() => 0x403;
  internal static int YK4_CCID_PID_get() => 0x404;
  internal static int YK4_OTP_CCID_PID_get() => 0x405;
  internal static int YK4_U2F_CCID_PID_get() => 0x406;
  internal static int YK4_OTP_U2F_CCID_PID_get() => 0x407;
  internal static int PLUS_U2F_OTP_PID_get() => 0x410;
  internal static int YK4_CAPA_TAG_get() => 0x1;
  internal static int YK4_SERIAL_TAG_get() => 0x2;
  internal static int YK4_CAPA1_OTP_get() => 0x1;
  internal static int YK4_CAPA1_U2F_get() => 0x2;
  internal static int YK4_CAPA1_CCID_get() => 0x4;
  internal static int YK4_CAPA1_OPGP_get() => 0x8;
  internal static int YK4_CAPA1_PIV_get() => 0x10;
  internal static int YK4_CAPA1_OATH_get() => 0x20;
  internal static int YK_EUSBERR_get() => 0x1;
  internal static int YK_EWRONGSIZ_get() => 0x2;
  internal static int YK_EWRITEERR_get() => 0x3;
  internal static int YK_ETIMEOUT_get() => 0x4;
  internal static int YK_ENOKEY_get() => 0x5;
  internal static int YK_EFIRMWARE_get() => 0x6;
  internal static int YK_ENOMEM_get() => 0x7;
  internal static int YK_ENOSTATUS_get() => 0x8;
  internal static int YK_ENOTYETIMPL_get() => 0x9;
  internal static int YK_ECHECKSUM_get() => 0xa;
  internal static int YK_EWOULDBLOCK_get() => 0xb;
  internal static int YK_EINVALIDCMD_get() => 0xc;
  internal static int YK_EMORETHANONE_get() => 0xd;
  internal static int YK_ENODATA_get() => 0xe;
  internal static int YK_FLAG_MAYBLOCK_get() => 0x10000;
  internal static int YK_CRC_OK_RESIDUAL_get() => 0xf0b8;
  internal static int YUBIKEY_BLOCK_SIZE_get() => 0x10;
  internal static int YUBIKEY_KEY_SIZE_get() => 0x10;
  internal static int YUBIKEY_UID_SIZE_get() => 0x6;
  internal static int YUBIKEY_OTP_SIZE_get() => 0x20;
  internal static string YUBIKEY_MODHEX_MAP_get() => "cbdefghijklnrtuv";
  internal static int YUBIKEY_CRC_OK_RESIDUE_get() => 0xf0b8;


  internal static IntPtr new_config_st() => Allocate(52);
  internal static void delete_config_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte[] config_st_fixed__get(HandleRef p) => Read(p, 0, 16);
  internal static void config_st_fixed__set(HandleRef p, byte[] value) => Write(p, 0, 16, value);
  internal static byte[] config_st_uid_get(HandleRef p) => Read(p, 16, 6);
  internal static void config_st_uid_set(HandleRef p, byte[] value) => Write(p, 16, 6, value);
  internal static byte[] config_st_key_get(HandleRef p) => Read(p, 22, 16);
  internal static void config_st_key_set(HandleRef p, byte[] value) => Write(p, 22, 16, value);
  internal static byte[] config_st_accCode_get(HandleRef p) => Read(p, 38, 6);
  internal static void config_st_accCode_set(HandleRef p, byte[] value) => Write(p, 38, 6, value);
  internal static byte config_st_fixedSize_get(HandleRef p) => Marshal.ReadByte(p.Handle, 44);
  internal static void config_st_fixedSize_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 44, value);
  internal static byte config_st_extFlags_get(HandleRef p) => Marshal.ReadByte(p.Handle, 45);
  internal static void config_st_extFlags_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 45, value);
  internal static byte config_st_tktFlags_get(HandleRef p) => Marshal.ReadByte(p.Handle, 46);
  internal static void config_st_tktFlags_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 46, value);
  internal static byte config_st_cfgFlags_get(HandleRef p) => Marshal.ReadByte(p.Handle, 47);
  internal static void config_st_cfgFlags_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 47, value);
  internal static byte[] config_st_rfu_get(HandleRef p) => Read(p, 48, 2);
  internal static void config_st_rfu_set(HandleRef p, byte[] value) => Write(p, 48, 2, value);
  internal static ushort config_st_crc_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 50);
  internal static void config_st_crc_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 50, (short)value);

  internal static IntPtr new_status_st() => Allocate(6);
  internal static void delete_status_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte status_st_versionMajor_get(HandleRef p) => Marshal.ReadByte(p.Handle, 0);
  internal static void status_st_versionMajor_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 0, value);
  internal static byte status_st_versionMinor_get(HandleRef p) => Marshal.ReadByte(p.Handle, 1);
  internal static void status_st_versionMinor_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 1, value);
  internal static byte status_st_versionBuild_get(HandleRef p) => Marshal.ReadByte(p.Handle, 2);
  internal static void status_st_versionBuild_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 2, value);
  internal static byte status_st_pgmSeq_get(HandleRef p) => Marshal.ReadByte(p.Handle, 3);
  internal static void status_st_pgmSeq_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 3, value);
  internal static ushort status_st_touchLevel_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 4);
  internal static void status_st_touchLevel_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 4, (short)value);

  internal static IntPtr new_device_config_st() => Allocate(4);
  internal static void delete_device_config_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte device_config_st_mode_get(HandleRef p) => Marshal.ReadByte(p.Handle, 0);
  internal static void device_config_st_mode_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 0, value);
  internal static byte device_config_st_crTimeout_get(HandleRef p) => Marshal.ReadByte(p.Handle, 1);
  internal static void device_config_st_crTimeout_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 1, value);
  internal static ushort device_config_st_autoEjectTime_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 2);
  internal static void device_config_st_autoEjectTime_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 2, (short)value);

  internal static IntPtr new_frame_st() => Allocate(70);
  internal static void delete_frame_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte[] frame_st_payload_get(HandleRef p) => Read(p, 0, 64);
  internal static void frame_st_payload_set(HandleRef p, byte[] value) => Write(p, 0, 64, value);
  internal static byte frame_st_slot_get(HandleRef p) => Marshal.ReadByte(p.Handle, 64);
  internal static void frame_st_slot_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 64, value);
  internal static ushort frame_st_crc_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 65);
  internal static void frame_st_crc_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 65, (short)value);
  internal static byte[] frame_st_filler_get(HandleRef p) => Read(p, 67, 3);
  internal static void frame_st_filler_set(HandleRef p, byte[] value) => Write(p, 67, 3, value);

  internal static IntPtr new_nav_st() => Allocate(64);
  internal static void delete_nav_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte[] nav_st_scancode_get(HandleRef p) => Read(p, 0, 48);
  internal static void nav_st_scancode_set(HandleRef p, byte[] value) => Write(p, 0, 48, value);
  internal static byte[] nav_st_scanmod_get(HandleRef p) => Read(p, 48, 12);
  internal static void nav_st_scanmod_set(HandleRef p, byte[] value) => Write(p, 48, 12, value);
  internal static byte nav_st_flags_get(HandleRef p) => Marshal.ReadByte(p.Handle, 60);
  internal static void nav_st_flags_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 60, value);
  internal static byte nav_st_filler_get(HandleRef p) => Marshal.ReadByte(p.Handle, 61);
  internal static void nav_st_filler_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 61, value);
  internal static ushort nav_st_crc_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 62);
  internal static void nav_st_crc_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 62, (short)value);

  internal static IntPtr new_ndef_st() => Allocate(62);
  internal static void delete_ndef_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte ndef_st_len_get(HandleRef p) => Marshal.ReadByte(p.Handle, 0);
  internal static void ndef_st_len_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 0, value);
  internal static byte ndef_st_type_get(HandleRef p) => Marshal.ReadByte(p.Handle, 1);
  internal static void ndef_st_type_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 1, value);
  internal static byte[] ndef_st_data_get(HandleRef p) => Read(p, 2, 54);
  internal static void ndef_st_data_set(HandleRef p, byte[] value) => Write(p, 2, 54, value);
  internal static byte[] ndef_st_curAccCode_get(HandleRef p) => Read(p, 56, 6);
  internal static void ndef_st_curAccCode_set(HandleRef p, byte[] value) => Write(p, 56, 6, value);

  internal static IntPtr new_ticket_st() => Allocate(16);
  internal static void delete_ticket_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte[] ticket_st_uid_get(HandleRef p) => Read(p, 0, 6);
  internal static void ticket_st_uid_set(HandleRef p, byte[] value) => Write(p, 0, 6, value);
  internal static ushort ticket_st_useCtr_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 6);
  internal static void ticket_st_useCtr_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 6, (short)value);
  internal static ushort ticket_st_tstpl_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 8);
  internal static void ticket_st_tstpl_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 8, (short)value);
  internal static byte ticket_st_tstph_get(HandleRef p) => Marshal.ReadByte(p.Handle, 10);
  internal static void ticket_st_tstph_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 10, value);
  internal static byte ticket_st_sessionCtr_get(HandleRef p) => Marshal.ReadByte(p.Handle, 11);
  internal static void ticket_st_sessionCtr_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 11, value);
  internal static ushort ticket_st_rnd_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 12);
  internal static void ticket_st_rnd_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 12, (short)value);
  internal static ushort ticket_st_crc_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 14);
  internal static void ticket_st_crc_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 14, (short)value);

  internal static IntPtr new_yubikey_token_st() => Allocate(16);
  internal static void delete_yubikey_token_st(HandleRef p) => Marshal.FreeHGlobal(p.Handle);
  internal static byte[] yubikey_token_st_uid_get(HandleRef p) => Read(p, 0, 6);
  internal static void yubikey_token_st_uid_set(HandleRef p, byte[] value) => Write(p, 0, 6, value);
  internal static ushort yubikey_token_st_ctr_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 6);
  internal static void yubikey_token_st_ctr_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 6, (short)value);
  internal static ushort yubikey_token_st_tstpl_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 8);
  internal static void yubikey_token_st_tstpl_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 8, (short)value);
  internal static byte yubikey_token_st_tstph_get(HandleRef p) => Marshal.ReadByte(p.Handle, 10);
  internal static void yubikey_token_st_tstph_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 10, value);
  internal static byte yubikey_token_st_use_get(HandleRef p) => Marshal.ReadByte(p.Handle, 11);
  internal static void yubikey_token_st_use_set(HandleRef p, byte value) => Marshal.WriteByte(p.Handle, 11, value);
  internal static ushort yubikey_token_st_rnd_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 12);
  internal static void yubikey_token_st_rnd_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 12, (short)value);
  internal static ushort yubikey_token_st_crc_get(HandleRef p) => (ushort)Marshal.ReadInt16(p.Handle, 14);
  internal static void yubikey_token_st_crc_set(HandleRef p, ushort value) => Marshal.WriteInt16(p.Handle, 14, (short)value);
}
