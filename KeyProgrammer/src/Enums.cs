using System.Linq;

namespace KeyProgrammer
{
    /// <summary>
    /// These are the YKLIB_RC values from the yubicolib version 1.0. These are basically allows us to know
    /// why a YubiKey operation failed. The local functions in this class wrap these calls and continueUnlessError
    /// to guarantee that we know clearly when an operaton has failed even if it only returns a boolean.
    /// </summary>
    public enum YKLIB_RC {
        /* Operation completed successfully */
        YKLIB_OK = 0,
        /* Operation failed due to undefined / unknown error */
        YKLIB_FAILURE = 1,
        /* Operation could not complete since there is no opened YubiKey connected to this port */
        YKLIB_NOT_OPENED = 2,
        /* One of the parameters specified is invalid */
        YKLIB_INVALID_PARAMETER = 3,
        /* No YubiKey in slot - plug one in */
        YKLIB_NO_DEVICE = 4,
        /* More than one YubiKey in slot - remove extras or replug devices */
        YKLIB_MORE_THAN_ONE = 5,
        /* Unable to write data to YubiKey */
        YKLIB_WRITE_ERROR = 6,
        /* Invalid response received from YubiKey */
        YKLIB_INVALID_RESPONSE = 7,
        /* Operation did not complete - NAK received */
        YKLIB_NOT_COMPLETED = 8,
        /* Tried to read a configuration that was not present */
        YKLIB_NOT_CONFIGURED = 9,
        /* Key not ready */
        YKLIB_NOT_READY = 10,
        /* Key still processing */
        YKLIB_PROCESSING = 11,
        /* Slot write failed, if it is not already set on the device */
        YKLIB_TIMER_WAIT = 12,
        /* Operation not supported for the features on this YubiKey */
        YKLIB_UNSUPPORTED_FEATURE = 13
    };


    /// <summary>
    /// Chosen per slot in ProgramLoop. Nothing leaves the slot alone, DrasaVioOtp and DrasaVioCR
    /// produce saved server data, and ScanCode writes a fixed code.
    /// </summary>
    internal enum KeyOperation
    {
        Nothing,
        DrasaVioOtp,
        DrasaVioCR,
        /// <summary>
        /// Always fails that key with NotSupportedException, putting the port in ERROR.
        /// </summary>
        YubicoOtp,
        /// <summary>
        /// Has no case in ProgramLoop, so the slot is written with a null config.
        /// </summary>
        Clear,
        ScanCode
    };

    internal enum ImportExportOperationType
    {
        Import,
        Export
    };
}
