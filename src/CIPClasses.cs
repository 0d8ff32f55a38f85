/*
 * Builds and parses the string-encoded pieces of EtherNet/IP traffic: a CIP request (service code,
 * path length, path), a CIP reply header, and Common Packet Format item lists. Each class keeps
 * its fields between calls, so ClearAllParameters resets one for reuse. CommonPacketFormat works
 * both ways: Parse fills its item list from a stream, while AddItem and serialize build a list for
 * sending. All reads and writes go through Serialize, whose unpack calls take the stream by ref so
 * that successive calls read successive fields.
 */
namespace LibEtherNetIPV2
{
    using System.Collections.Generic;

    //------------ CipRequest ---------------------------------------
    //

    public class CipRequest : RequestPath
    {
        /// <summary>
        /// Service codes that can be passed to setService after a cast to byte.
        /// </summary>
        public enum Services : byte
        {
            GetAttributeAll = 0x01,
            GetAttributeSigle = 0x0E,
            SetAttributeSingle = 0x10
        }

        public enum ElectronicKeyFormat : byte
        {
            Format4 = 4
        }

        /// <summary>
        /// Only stores the code; serialize writes it as the first field of the request.
        /// </summary>
        public void setService(byte serviceCode)
        {
            cip_service_code = serviceCode;
        }


        /// <summary>
        /// The layout is the service code, then the path length as RequestPath reports it, then the
        /// path string already built in the base class. With no path set, only the two header
        /// fields are written.
        /// </summary>
        public string serialize()
        {
            string data = "";
            data += Serialize.pack_usint(cip_service_code);
            data += Serialize.pack_usint(getRequestPathLength());
            data += cip_request_path;
            return data;
        }


        public void ClearAllParameters()
        {
            cip_service_code = 0;
            clearRequestPath();
        }

        byte cip_service_code = 0;
    }


    //------------ CipResponse ---------------------------------------
    //
    public class CipResponse
    {
        /// <summary>
        /// Returns false only when fewer than four chars are present; otherwise the header fields
        /// are read in order and whatever remains becomes response_data.
        /// </summary>
        public bool Parse(string stream)
        {
            if (stream.Length < 4)
                return false;

            reply_service_code = Serialize.unpack_usint(ref stream);

            // The byte after the reply service is read and discarded so that the general status is
            // read from the correct position.
            Serialize.unpack_usint(ref stream);

            general_status = Serialize.unpack_usint(ref stream);
            size_of_additional_status = Serialize.unpack_usint(ref stream);

            // size_of_additional_status counts 16-bit words. With 0 the array is empty, so a
            // six-char reply leaves two chars of response data.
            additional_status = new ushort[size_of_additional_status];
            for (int count = 0; count < size_of_additional_status; ++count)
                additional_status[count] = Serialize.unpack_uint(ref stream);

            response_data = stream;

            return true;
        }


        public string GetResponseData()
        {
            return response_data;
        }

        public byte reply_service_code = 0;
        public byte general_status = 0;
        public byte size_of_additional_status = 0;
        public ushort[] additional_status = new ushort[0];
        public string response_data = "";
    };


    //------------ CommonPacketFormatClass ---------------------------
    //

    public static class CpfItem
    {
        // Connected data item, as CyclicProducer and Messages write it
        public const ushort Transport_Type_Class_1 = 0xB1;
    }

    public class CommonPacketFormat
    {
        public class Item
        {
            public ushort TypeId;
            public ushort Length;
            public string Data;
        }

        /// <summary>
        /// Items stay in wire order, which GetDataByItemIndex relies on.
        /// </summary>
        List<Item> items;

        public CommonPacketFormat()
        {
            items = new List<Item>();
        }


        public bool Parse(string stream)
        {
            // Cleared first; if Parse fails partway, the items read before the failure stay in the
            // list.
            items.Clear();
            // Two bytes are needed for the item count, and each item's data must fit in what is left.
            if (stream.Length < 2) return false;        // Not enough data

            ushort itemsInPacket = Serialize.unpack_uint(ref stream);
            for (int count = 0; count < itemsInPacket; ++count)
            {
                Item item = new Item();
                item.TypeId = Serialize.unpack_uint(ref stream);
                item.Length = Serialize.unpack_uint(ref stream);
                // Type and length have already been consumed when this check fails, and the items
                // added so far are kept.
                if (stream.Length < item.Length) return false;        // Not enough data

                // Remove this data from the original packet
                item.Data       = stream.Substring(0, item.Length);
                stream          = stream.Substring(item.Length);

                items.Add(item);
            }
            
            return true;
        }


        public string GetDataByItemIndex(int index)
        {
            if (index < items.Count)
                return items[index].Data;

            return null;
        }


        /// <summary>
        /// Returns the data of the first item whose type matches, or null when none does.
        /// </summary>
        public string GetDataByItemType(ushort typeId)
        {
            foreach (Item item in items)
                if (item.TypeId == typeId)
                    return item.Data;

            return null;
        }


        public void ClearAllParameters()
        {
            items.Clear();
        }


        /// <summary>
        /// Length is stored as given and serialize writes it unchanged, so callers pass the data's
        /// length, as buildMsgFunc does with sb.Length.
        /// </summary>
        public void AddItem(ushort typeId, ushort lenght, string data)
        {
            Item item = new Item();
            item.TypeId = typeId;
            item.Length = lenght;
            item.Data   = data;

            items.Add(item);
        }


        /// <summary>
        /// Writes the item count, then each item's type, length and data in list order; 2048 is
        /// only the initial buffer capacity.
        /// </summary>
        public string serialize()
        {
            System.Text.StringBuilder stream = new System.Text.StringBuilder(2048);
            stream.Append(Serialize.pack_uint((ushort)items.Count));
            foreach(Item item in items)
            {
                stream.Append(Serialize.pack_uint(item.TypeId));
                stream.Append(Serialize.pack_uint(item.Length));
                stream.Append(item.Data);
            }
            return stream.ToString();
        }
    }
}
