using System.Linq;


namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// Zero means success and every failure is negative, so callers can test for a value below zero
    /// instead of listing each code. Values are fixed by number, so a new code must take an unused
    /// negative value rather than shift the others.
    /// </summary>
    public enum Status
    {
        Status_SUCCESS = 0,               //!< The requested operation has been completed successfully.
        Status_FAILURE = -1,              //!< The requested operation was not successful.
        Status_UNIMPLEMENTED = -2,        //!< This function has not been implemented for the given hardware platform.
        Status_INVALID_HANDLE = -3,       //!< The specified handle is not valid.
        Status_ARGUMENT_ERROR = -4,       //!< One or more function arguments is invalid.
        Status_SPI_ASSERT = -5,           //!< The attempt to assert the SPI slave select pin failed.
        Status_BAD_CHIP_ID = -6,          //!< The chip ID does not match the specified part number.
        Status_ERROR_DATA_IO = -7,        //!< Generic read/write error.
        Status_DEVICE_NOT_FOUND = -8,     //!< The device has been disconnected.
        Status_ERROR_MEMVERIFY_FAIL = -9, //!< Internal memory is corrupt on the EEPROM chip.
        Status_NEXT_DEVICE_NOT_FOUND = -10, //!< The device with next device index not found
        Status_INVALID_RESULT = -11, //!< The requested operation was not successful
        Status_BAD_CHIP_TYPE = -12,       //!< The chip type does not match the specified part number.
        Status_BAD_CHIP_REVISION = -13,   //!< The hardware of the chip does not support the feature. Need a newer device.
        Status_HID_OPEN_FAIL = -14,       //!< Unable to open HID device
        Status_HID_CLOSE_FAIL = -15,      //!< Unable to close HID device
        Status_HID_SET_FEATURE_FAIL = -16, //!< Unable to set the HID feature report
        Status_HID_GET_FEATURE_FAIL = -17, //!< Unable to get the HID feature report
        Status_HID_TIMEOUT = -18, //!< HID device interface timeout
        Status_SPI_TIMEOUT = -19, //!< SPI timeout
        Status_NOT_SUPPORTED = -20,       //!< The operation is not supported on this device.
        // Aardvark API status codes
        Status_AARD_I2C_LAST_DATA_ACK = -21,     //!< All bytes ACK'ed except last
        Status_AARD_I2C_BUS_LOCKED    = -22,     //!< I2C bus locked
        Status_AARD_I2C_ARB_LOST      = -23,     //!< I2C bus arbitration lost
        Status_AARD_I2C_DATA_NACK     = -24,     //!< Slave NACK'ed data byte
        Status_AARD_I2C_SLA_NACK      = -25,     //!< Slave NACK'ed address (7-bit)
        Status_AARD_I2C_SLA_ACK       = -26,     //!< All bytes ACK'ed
        Status_AARD_I2C_BUS_ERROR     = -27,     //!< general bus error
        Status_AARD_CONFIG_ERROR      = -28,     //!< Aardvark adapter not configured for correct I2C/SPI mode
        Status_AARD_INVALID_HANDLE    = -29,     //!< invalid adapter handle
        Status_AARD_UNABLE_TO_CLOSE   = -30,     //!< unable to close adapter
        Status_AARD_UNABLE_TO_OPEN    = -31,     //!< unable to open adapter
        Status_AARD_COMMUNICATION_ERROR = -32,   //!< internal adapter comm error
        Status_AARD_INCOMPATIBLE_DEVICE = -33,   //!< incompatible firmware revision
        Status_AARD_INCOMPATIBLE_LIBRARY = -34,  //!< incompatible library revision
        Status_AARD_UNABLE_TO_LOAD_FUNCTION = -35, //!< unable to load function from shared library
        Status_AARD_UNABLE_TO_LOAD_DRIVER = -36, //!< unable to load driver
        Status_AARD_UNABLE_TO_LOAD_LIBRARY = -37, //!< unable to load shared library
        /// <summary>
        /// This is the lowest code, so any status below -38 is not one of the listed values.
        /// </summary>
        Status_AARD_I2C_NO_DATA_TRANSFERRED = -38, // The attempt to transfer no data failed
    };

    /// <summary>
    /// Each member carries a fixed number, which keeps the values stable if the list is reordered
    /// or extended.
    /// </summary>
    public enum PartType
    {
        /// <summary>
        /// Zero is kept for reusing the previously selected part rather than naming a chip.
        /// </summary>
        part_uselast = 0,
        part_24C11 = 1,
        part_24C01A = 2,
        part_24C02 = 3,
        part_24C04 = 4,
        part_24C08A = 5,
        part_24C16A = 6,
        part_24C164 = 7,
        part_24C32A = 8,
        part_24C64A = 9,
        part_24C128 = 10,
        part_24AA128 = 11,
        part_24C128B = 12,
        part_24C256 = 13,
        part_24C256B = 14,
        part_24AA515 = 15,
        part_24C512 = 16,
        part_24AA512 = 17,
        part_24FC512 = 18,
        part_24LC512 = 19,
        part_24C512B = 20,
        part_24C1024 = 21,
        part_25010A = 22,
        part_25020A = 23,
        part_25040A = 24,
        part_25080A = 25,
        part_25160A = 26,
        part_25320A = 27,
        part_25640A = 28,
        part_25128A = 29,
        part_25256A = 30,
        part_25512 = 31,
        part_25F512 = 32,
        part_25P05 = 33,
        part_25LV512 = 34,
        part_SST25VF512A = 35,
        part_45PE10 = 36,
        part_25LV010 = 37,
        part_25LV1006 = 38,
        part_25LV020 = 39,
        part_25LV2006 = 40,
        part_25LV040 = 41,

        /// <summary>
        /// The count equals the number of real parts plus part_uselast, so a new part must be added
        /// before it and the count raised by one.
        /// </summary>
        part_count = 42
    };

    /// <summary>
    /// Only the first member is numbered; the rest count up from zero, so inserting a member in the
    /// middle changes the value of every member after it.
    /// </summary>
    public enum MacCtxtState
    {
        MacCtxtState_Invalid = 0,
        MacCtxtState_Active,
        MacCtxtState_Pair,
        MacCtxtState_Search,
        MacCtxtState_Standby,
        MacCtxtState_ReSync,
        MacCtxtState_IScan,
        MacCtxtState_TestMode,
        MacCtxtState_PairCancel,
        MacCtxtState_ActiveSearch,
        MacCtxtState_Reserved,
        MacCtxtState_ActivePair,
        MacCtxtState_SearchViaSynchro,
        MacCtxtState_PairViaSynchro
    }

}
