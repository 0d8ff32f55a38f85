/*
 * Turns numeric status values from EtherNet/IP encapsulation headers and CIP replies into readable
 * English text. It offers three independent static lookups: one for the encapsulation status, one
 * for the CIP general status, and one for the array of additional status words that follows a
 * general status. No state is shared and nothing is cached, so each result depends only on its
 * argument and the methods can be called in any order. Unlisted encapsulation and general codes
 * map to a generic "Unknown status code" text. The extended lookup returns an empty string for an
 * empty array, and for a few codes it decodes extra detail from later words of the array.
 */
using System;

namespace LibEtherNetIPV2
{
    /// <summary>
    /// Holds only static lookup methods; it is never instantiated and keeps no fields, so calls
    /// from several threads cannot interfere with each other.
    /// </summary>
    public static class StatusCodes
    {
        /// <summary>
        /// Maps an encapsulation header status to a short description; the caller passes the raw
        /// 32-bit value exactly as read from the header.
        /// </summary>
        public static string GetEncapsulationStatusDescription(uint status){
            // Each listed code returns at once, so no case falls through into another and the
            // order of the cases does not affect the result.
            switch(status){
                case 0x0000:
                    return "Success";
                case 0x0001:
                    return "Invalid command";
                case 0x0002:
                    return "Insufficient memory";
                case 0x0003:
                    return "Incorrect data";
                case 0x0064:
                    return "Invalid session";
                case 0x0065:
                    return "Invalid length";
                case 0x0069:
                    return "Unsupported protocol version";
                case 0x006a:
                    return "Not allowed on this port";
                // The codes 0x0066 through 0x0068 are listed here but share the default branch, so
                // they produce the same "Unknown status code" text as any value that is not listed
                // at all.
                case 0x0066:
                case 0x0067:
                case 0x0068:
                default:
                    return "Unknown status code";
            }
        }

        /// <summary>
        /// Maps the general status byte of a CIP reply to a description; the parameter is a uint,
        /// but only 0x00 through 0x2E have their own text.
        /// </summary>
        public static string GetCipGeneralStatusDescription(uint status)
        {
            // Any value above 0x2E, including anything wider than a byte, reaches the default
            // branch instead of throwing, so callers can pass unchecked values.
            switch(status){
                // Zero is the only value that means the request succeeded; every other case
                // describes a failure or a partial result.
                case 0x00:
                    return "Success";
                case 0x01:
                    return "Connection failure";
                case 0x02:
                    return "Resource unavailable";
                case 0x03:
                    return "Invalid parameter value";
                case 0x04:
                    return "Path segment error";
                case 0x05:
                    return "Path destination unknown";
                case 0x06:
                    return "Partial transfer";
                case 0x07:
                    return "Connection lost";
                case 0x08:
                    return "Service not supported";
                case 0x09:
                    return "Invalid attribute value";
                case 0x0A:
                    return "Attribute list error";
                case 0x0B:
                    return "Already in requested mode/state";
                case 0x0C:
                    return "Object state conflict";
                case 0x0D:
                    return "Object already exists";
                case 0x0E:
                    return "Attribute not settable";
                case 0x0F:
                    return "Privilege violation";
                case 0x10:
                    return "Device state conflict";
                case 0x11:
                    return "Reply data too large";
                case 0x12:
                    return "Fragmentation of a primitive value";
                case 0x13:
                    return "Not enough data";
                case 0x14:
                    return "Attribute not supported";
                case 0x15:
                    return "Too much data";
                case 0x16:
                    return "Object does not exist";
                case 0x17:
                    return "Service fragmentation sequence not in progress";
                case 0x18:
                    return "No stored attribute data";
                case 0x19:
                    return "Store operation failure";
                case 0x1A:
                    return "Routing failure, request packet too large";
                case 0x1B:
                    return "Routing failure, response packet too large";
                case 0x1C:
                    return "Missing attribute list entry data";
                case 0x1D:
                    return "Invalid attribute value list";
                case 0x1E:
                    return "Embedded service error";
                // 0x1F is reported only as a vendor-specific error; the meaning of the additional
                // status words that come with it is not decoded by GetCipExtendedStatusDescription
                // either, which simply looks up their first word.
                case 0x1F:
                    return "Vendor specific error";
                case 0x20:
                    return "Invalid parameter";
                case 0x21:
                    return "Write - once value or medium already written";
                case 0x22:
                    return "Invalid Reply Received";
                case 0x23:
                    return "Buffer Overflow";
                case 0x24:
                    return "Message Format Error";
                case 0x25:
                    return "Key Failure in path";
                case 0x26:
                    return "Path Size Invalid";
                case 0x27:
                    return "Unexpected attribute in list";
                case 0x28:
                    return "Invalid Member ID";
                case 0x29:
                    return "Member not settable";
                case 0x2A:
                    return "Group 2 only server general failure";
                case 0x2B:
                    return "Unknown Modbus Error";
                case 0x2C:
                    return "Attribute not gettable";
                case 0x2D:
                    return "Instance Not Deletable";
                case 0x2E:
                    return "Service Not Supported for Specified Path";
                // Unlisted values get the same wording as unknown encapsulation codes, so a caller
                // cannot tell from the text alone which lookup produced it.
                default:
                    return "Unknown status code";
            }
        }

        /// <summary>
        /// Describes the additional status words of a CIP reply; word 0 selects the description,
        /// and for codes 0x0112 and 0x0126 through 0x0128 later words add detail to the text. The
        /// array must not be null, because its Length is read without a check.
        /// </summary>
        public static string GetCipExtendedStatusDescription(UInt16[] additional_status)
        {
            // Stays empty when the array has no words, so an empty array yields "" and not an
            // error or an "unknown" text.
            string erc_description = "";
            // Every branch below reads word 0, so this guard is what stops an index error when the
            // reply carried no additional status.
            if(additional_status.Length > 0){
                // The lower bound is always true for a UInt16, so in effect every value up to
                // 0x00FF is reported as obsolete.
                if(additional_status[0] >= 0x0000 && additional_status[0] <= 0x00ff){
                    erc_description = "Obsolete";
                }else if(additional_status[0] == 0x0100){
                    erc_description = "CONNECTION IN USE OR DUPLICATE FORWARD OPEN";
                }else if(additional_status[0] == 0x0101 || additional_status[0] == 0x0102){
                    erc_description = "Reserved by CIP";
                }else if(additional_status[0] == 0x0103){
                    erc_description = "TRANSPORT CLASS AND TRIGGER COMBINATION NOT SUPPORTED";
                }else if(additional_status[0] == 0x0104){
                    erc_description = "Reserved by CIP";
                }else if(additional_status[0] == 0x0105){
                    erc_description = "Ownership Conflict or OUNID Mismatch. The configuration is already owned by another originator.";
                }else if(additional_status[0] == 0x0106){
                    erc_description = "OWNERSHIP CONFLICT";
                }else if(additional_status[0] == 0x0107){
                    erc_description = "TARGET CONNECTION NOT FOUND";
                }else if(additional_status[0] == 0x0108){
                    erc_description = "INVALID NETWORK CONNECTION PARAMETER";
                }else if(additional_status[0] == 0x0109){
                    erc_description = "INVALID CONNECTION SIZE";
                }else if(additional_status[0] >= 0x010a && additional_status[0] <= 0x010f){
                    erc_description = "Reserved by CIP";
                }else if(additional_status[0] == 0x0110){
                    erc_description = "TARGET FOR CONNECTION NOT CONFIGURED";
                }else if(additional_status[0] == 0x0111){
                    erc_description = "RPI NOT SUPPORTED";
                }else if(additional_status[0] == 0x0112){
                    erc_description = "RPI VALUE(S) NOT ACCEPTABLE";
                    // The detail is decoded only when all six words are present; with fewer words
                    // the text stays at the bare description and no index beyond the array is
                    // read.
                    if(additional_status.Length >= 6){
                        // The low byte of word 1 says how the O->T value should be read. Example:
                        // word 1 = 0x0201 gives 1 here, meaning "suggested".
                        byte op_to_target_rpi_erc = (byte)(additional_status[1] & 0x00ff);
                        // The high byte of word 1 does the same for the T->O value; for word 1 =
                        // 0x0201 it is 2, meaning "minimum acceptable".
                        byte target_to_op_rpi_erc = (byte)((additional_status[1] & 0xff00) >> 8);
                        // Word 3 forms the high half and word 2 the low half of a 32-bit value.
                        // Example: word 2 = 0x4240 and word 3 = 0x000F give 0x000F4240, which is
                        // 1000000.
                        uint op_to_target_rpi = ((uint)(additional_status[3]) << 16) | additional_status[2];
                        // Built the same way from words 5 (high) and 4 (low); the cast to uint
                        // before shifting keeps the upper 16 bits from being lost.
                        uint target_to_op_rpi = ((uint)(additional_status[5]) << 16) | additional_status[4];
                        // A zero byte, or any value above 4, adds nothing to the text. Traced with
                        // words [0x0112, 0x0201, 0x4240, 0x000F, 0, 0] the result is "RPI VALUE(S)
                        // NOT ACCEPTABLE, suggested O->T RPI: 1000000, minimum acceptable T->O
                        // RPI: 0".
                        switch(op_to_target_rpi_erc){
                            case 0:
                                break;
                            case 1:
                                // The value is printed in decimal with ToString, with no unit
                                // added to the text.
                                erc_description += ", suggested O->T RPI: " + op_to_target_rpi.ToString();
                                break;
                            case 2:
                                erc_description += ", minimum acceptable O->T RPI: " + op_to_target_rpi.ToString();
                                break;
                            case 3:
                                erc_description += ", maximum acceptable O->T RPI: " + op_to_target_rpi.ToString();
                                break;
                            case 4:
                                erc_description += ", required O->T RPI: " + op_to_target_rpi.ToString();
                                break;
                        }
                        // Runs independently of the O->T switch, so both, one or neither suffix
                        // can be appended, always O->T first.
                        switch (target_to_op_rpi_erc)
                        {
                            case 0:
                                break;
                            case 1:
                                erc_description += ", suggested T->O RPI: " + target_to_op_rpi.ToString();
                                break;
                            case 2:
                                erc_description += ", minimum acceptable T->O RPI: " + target_to_op_rpi.ToString();
                                break;
                            case 3:
                                erc_description += ", maximum acceptable T->O RPI: " + target_to_op_rpi.ToString();
                                break;
                            case 4:
                                erc_description += ", required T->O RPI: " + target_to_op_rpi.ToString();
                                break;
                        }
                    }
                }else if(additional_status[0] == 0x0113){
                    erc_description = "OUT OF CONNECTIONS";
                }else if(additional_status[0] == 0x0114){
                    erc_description = "VENDOR ID OR PRODUCT CODE MISMATCH";
                }else if(additional_status[0] == 0x0115){
                    erc_description = "DEVICE TYPE MISMATCH";
                }else if(additional_status[0] == 0x0116){
                    erc_description = "REVISION MISMATCH";
                }else if(additional_status[0] == 0x0117){
                    erc_description = "INVALID PRODUCED OR CONSUMED APPLICATION PATH";
                }else if(additional_status[0] == 0x0118){
                    erc_description = "INVALID OR INCONSISTENT CONFIGURATION APPLICATION PATH";
                }else if(additional_status[0] == 0x0119){
                    erc_description = "NON-LISTEN ONLY CONNECTION NOT OPENED";
                }else if(additional_status[0] == 0x011a){
                    erc_description = "TARGET OBJECT OUT OF CONNECTIONS";
                }else if(additional_status[0] == 0x011b){
                    erc_description = "THE PRODUCTION INHIBIT TIME IS GREATER THAN THE RPI";
                }else if(additional_status[0] == 0x011c){
                    erc_description = "TRANSPORT CLASS NOT SUPPORTED";
                }else if(additional_status[0] == 0x011d){
                    erc_description = "T->O PRODUCTION TRIGGER NOT SUPPORTED";
                }else if(additional_status[0] == 0x011e){
                    erc_description = "DIRECTION NOT SUPPORTED";
                }else if(additional_status[0] == 0x011f){
                    erc_description = "INVALID ORIGINATOR TO TARGET NETWORK CONNECTION FIXVAR";
                }else if (additional_status[0] == 0x0120){
                    erc_description = "INVALID TARGET TO ORIGINATOR NETWORK CONNECTION FIXVAR";
                }else if(additional_status[0] == 0x0121){
                    erc_description = "INVALID ORIGINATOR TO TARGET NETWORK CONNECTION PRIORITY";
                }else if(additional_status[0] == 0x0122){
                    erc_description = "INVALID TARGET TO ORIGINATOR NETWORK CONNECTION PRIORITY";
                }else if(additional_status[0] == 0x0123){
                    erc_description = "INVALID ORIGINATOR TO TARGET NETWORK CONNECTION TYPE";
                }else if(additional_status[0] == 0x0124){
                    erc_description = "INVALID TARGET TO ORIGINATOR NETWORK CONNECTION TYPE";
                }else if(additional_status[0] == 0x0125){
                    erc_description = "INVALID ORIGINATOR TO TARGET NETWORK CONNECTION REDUNDANT_OWNER";
                }else if (additional_status[0] == 0x0126){
                    // Codes 0x0126 through 0x0128 each report a size limit in word 1 when the
                    // reply carries it.
                    erc_description = "INVALID CONFIGURATION SIZE";
                    // Word 1 is needed for the limit; when the array has only word 0, the plain
                    // description is returned.
                    if (additional_status.Length >= 2){
                        // Concatenating the UInt16 prints it in decimal. Example: words [0x0126,
                        // 500] give "INVALID CONFIGURATION SIZE, MaxSize = 500".
                        erc_description = erc_description + ", MaxSize = " + additional_status[1];
                    }
                }else if(additional_status[0] == 0x0127){
                    erc_description = "INVALID ORIGINATOR TO TARGET NETWORK CONNECTION SIZE";
                    // Same handling as 0x0126: word 1, when present, is appended as the maximum
                    // size for the O->T direction.
                    if (additional_status.Length >= 2){
                        erc_description = erc_description + ", MaxSize = " + additional_status[1];
                    }
                }else if(additional_status[0] == 0x0128){
                    erc_description = "INVALID TARGET TO ORIGINATOR NETWORK CONNECTION SIZE";
                    // Same handling again, with word 1 appended as the maximum size for the T->O
                    // direction.
                    if (additional_status.Length >= 2){
                        erc_description = erc_description + ", MaxSize = " + additional_status[1];
                    }
                }else if(additional_status[0] == 0x0129){
                    erc_description = "INVALID CONFIGURATION APPLICATION PATH";
                }else if(additional_status[0] == 0x012a){
                    erc_description = "INVALID CONSUMING APPLICATION PATH";
                }else if(additional_status[0] == 0x012b){
                    erc_description = "INVALID PRODUCING APPLICATION PATH";
                }else if(additional_status[0] == 0x012c){
                    erc_description = "CONFIGURATION SYMBOL DOES NOT EXIST";
                }else if(additional_status[0] == 0x012d){
                    erc_description = "CONSUMING SYMBOL DOES NOT EXIST";
                }else if(additional_status[0] == 0x012e){
                    erc_description = "PRODUCING SYMBOL DOES NOT EXIST";
                }else if (additional_status[0] == 0x012f){
                    erc_description = "INCONSISTENT APPLICATION PATH COMBINATION";
                }else if(additional_status[0] == 0x0130){
                    erc_description = "INCONSISTENT CONSUME DATA FORMAT";
                }else if(additional_status[0] == 0x0131){
                    erc_description = "INCONSISTENT PRODUCE DATA FORMAT";
                }else if(additional_status[0] == 0x0132){
                    erc_description = "NULL FORWARD OPEN FUNCTION NOT SUPPORTED";
                }else if(additional_status[0] == 0x0133){
                    erc_description = "CONNECTION TIMEOUT MULTIPLIER NOT ACCEPTABLE";
                }else if(additional_status[0] == 0x0134){
                    erc_description = "MISMATCHED T->O NETWORK CONNECTION SIZE";
                }else if(additional_status[0] == 0x0135){
                    erc_description = "MISMATCHED T->O NETWORK CONNECTION FIXVAR";
                }else if(additional_status[0] == 0x0136){
                    erc_description = "MISMATCHED T->O NETWORK CONNECTION PRIORITY";
                }else if(additional_status[0] == 0x0137){
                    erc_description = "MISMATCHED TRANSPORT CLASS";
                }else if(additional_status[0] == 0x0138){
                    erc_description = "MISMATCHED T->O PRODUCTION TRIGGER";
                }else if(additional_status[0] == 0x0139){
                    erc_description = "MISMATCHED T->O PRODUCTION INHIBIT TIME SEGMENT";
                } else if (additional_status[0] >= 0x013a && additional_status[0] <= 0x0202){
                    erc_description = "Reserved by CIP";
                } else if(additional_status[0] == 0x0203){
                    erc_description = "CONNECTION TIMED OUT";
                }else if(additional_status[0] == 0x0204){
                    erc_description = "UNCONNECTED REQUEST TIMED OUT";
                }else if(additional_status[0] == 0x0205){
                    erc_description = "PARAMETER ERROR IN UNCONNECTED REQUEST SERVICE";
                }else if(additional_status[0] == 0x0206){
                    erc_description = "MESSAGE TOO LARGE FOR UNCONNECTED_SEND SERVICE";
                }else if(additional_status[0] == 0x0207){
                    erc_description = "UNCONNECTED ACKNOWLEDGE WITHOUT REPLY";
                } else if (additional_status[0] >= 0x0208 && additional_status[0] <= 0x0300){
                    erc_description = "Reserved by CIP";
                } else if (additional_status[0] == 0x0301){
                    erc_description = "NO BUFFER MEMORY AVAILABLE";
                }else if(additional_status[0] == 0x0302){
                    erc_description = "NETWORK BANDWIDTH NOT AVAILABLE FOR DATA";
                }else if(additional_status[0] == 0x0303){
                    erc_description = "NO CONSUMED CONNECTION ID FILTER AVAILABLE";
                }else if(additional_status[0] == 0x0304){
                    erc_description = "NOT CONFIGURED TO SEND SCHEDULED PRIORITY DATA";
                }else if(additional_status[0] == 0x0305){
                    erc_description = "SCHEDULE SIGNATURE MISMATCH";
                }else if(additional_status[0] == 0x0306){
                    erc_description = "SCHEDULE SIGNATURE VALIDATION NOT POSSIBLE";
                }else if (additional_status[0] >= 0x0307 && additional_status[0] <= 0x0310){
                    erc_description = "Reserved by CIP";
                }else if(additional_status[0] == 0x0311){
                    erc_description = "PORT NOT AVAILABLE";
                }else if(additional_status[0] == 0x0312){
                    erc_description = "LINK ADDRESS NOT VALID";
                }else if (additional_status[0] >= 0x0313 && additional_status[0] <= 0x0314){
                    erc_description = "Reserved by CIP";
                }else if(additional_status[0] == 0x0315){
                    erc_description = "INVALID SEGMENT IN CONNECTION PATH";
                }else if(additional_status[0] == 0x0316){
                    erc_description = "FORWARD CLOSE SERVICE CONNECTION PATH MISMATCH";
                }else if(additional_status[0] == 0x0317){
                    erc_description = "SCHEDULING NOT SPECIFIED";
                } else if (additional_status[0] == 0x0318){
                    erc_description = "LINK ADDRESS TO SELF INVALID";
                }else if(additional_status[0] == 0x0319){
                    erc_description = "SECONDARY RESOURCES UNAVAILABLE";
                }else if(additional_status[0] == 0x031a){
                    erc_description = "RACK CONNECTION ALREADY ESTABLISHED";
                }else if(additional_status[0] == 0x031b){
                    erc_description = "MODULE CONNECTION ALREADY ESTABLISHED";
                }else if(additional_status[0] == 0x031c){
                    erc_description = "MISCELLANEOUS";
                }else if(additional_status[0] == 0x031d){
                    erc_description = "REDUNDANT CONNECTION MISMATCH";
                }else if(additional_status[0] == 0x031e){
                    erc_description = "NO MORE USER CONFIGURABLE LINK CONSUMER RESOURCES AVAILABLE IN THE PRODUCING MODULE";
                }else if(additional_status[0] == 0x031f){
                    erc_description = "NO USER CONFIGURABLE LINK CONSUMER RESOURCES CONFIGURED IN THE PRODUCING MODULE";
                } else if (additional_status[0] >= 0x0320 && additional_status[0] <= 0x07ff){
                    erc_description = "Vendor specific";
                } else if (additional_status[0] == 0x0800) {
                    erc_description = "NETWORK LINK OFFLINE";
                } else if (additional_status[0] >= 0x0801 && additional_status[0] <= 0x080f) {
                    erc_description = "TODO";
                } else if (additional_status[0] == 0x0810) {
                    erc_description = "NO TARGET APPLICATION DATA AVAILABLE";
                } else if (additional_status[0] == 0x0811) {
                    erc_description = "NO ORIGINATOR APPLICATION DATA AVAILABLE";
                } else if (additional_status[0] == 0x0812) {
                    erc_description = "NODE ADDRESS HAS CHANGED SINCE THE NETWORK WAS SCHEDULED";
                } else if (additional_status[0] == 0x0813) {
                    erc_description = "NOT CONFIGURED FOR OFF-SUBNET MULTICAST";
                } else if (additional_status[0] == 0x0814) {
                    erc_description = "INVALID PRODUCE/CONSUME DATA FORMAT";
                } else if (additional_status[0] >= 0x0815 && additional_status[0] <= 0xfcff) {
                    erc_description = "Reserved by CIP";
                } else if (additional_status[0] >= 0xfd00 && additional_status[0] <= 0xffff) {
                    erc_description = "Do not use";
                }else{
                    erc_description = "Unknown ERC";
                }
            }
            // Returns the plain description, any appended detail, or "" for an empty array; the
            // method never returns null.
            return erc_description;
        }
    }
}
