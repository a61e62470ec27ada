using System.Linq;

namespace GaldaTro
    {
    /// <summary>
    /// Страница памяти
    /// </summary>
    public class NvmPage
        {
        /// <summary>
        /// Значение байтов, если он не задан
        /// </summary>
        private byte _erasedValue = 0xFF;
        /// <summary>
        /// Адрес начала
        /// </summary>
        private uint _address = 0xFFFFFFFF;
        /// <summary>
        /// Размер образа
        /// </summary>
        private uint _size;
        /// <summary>
        /// Содержимое образа
        /// </summary>
        private byte[] _content;
        /// <summary>
        /// Состояние секции данных
        /// </summary>
        private NvmContent.NvmState _nvmState;
        /// <summary>
        /// Состояние секции данных
        /// </summary>
        public NvmContent.NvmState State { get { return ( _nvmState ); } }
        //----------------------------

        /// <summary>
        /// Конструктор
        /// </summary>
        public NvmPage()
            {
            // An Unused page rejects writes, reads and checksums until Allocate is called.
            _nvmState = NvmContent.NvmState.Unused;
            }
        //----------------------------

        /// <summary>
        /// Распределить память
        /// </summary>
        /// <param name="baseAddress"> Базовый адрес </param>
        /// <param name="size"> Размер </param>
        /// <param name="erasedValue"> Значение стёртой памяти </param>
        public void Allocate( uint baseAddress, uint size, byte erasedValue )
            {
            _content = new byte[size];
            _size = size;
            _erasedValue = erasedValue;
            _address = baseAddress;
            _nvmState = NvmContent.NvmState.Erased;
            // Clear fills the content with the erased value, so a new page reads back as erased
            // memory.
            Clear();
            }
        //----------------------------

        /// <summary>
        /// Перезаписать данные
        /// </summary>
        /// <param name="addr"> Адрес </param>
        /// <param name="data"> Данные для внесения в образ </param>
        public bool Write( uint addr, byte[] data )
            {
            // The whole block must fit inside this page or nothing is written.
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address ||
                addr + data.Length > (long)_address + _size)
                return ( false );
            uint index = addr - _address;
            // If every byte equals the erased value, the page is left unchanged and keeps its
            // state.
            bool hasData = data.Any( delegate (byte b)
                {
                    return ( b != _erasedValue );
                } );
            if (hasData)
                {
                foreach (byte b in data)
                    {
                    // Bytes equal to the erased value are skipped, so writing them cannot
                    // overwrite data already in the page; only Clear restores erased bytes.
                    if (b != _erasedValue)
                        _content[index] = b;
                    index++;
                    }
                _nvmState = NvmContent.NvmState.Used;
                }
            return ( true );
            }
        //----------------------------

        /// <summary>
        /// Записать данные
        /// </summary>
        /// <param name="addr"> Абсолютный адрес </param>
        /// <param name="data"> Данные </param>
        /// <param name="index"> Индекс куда писать </param>
        /// <returns> Количество записанных в страницу байт </returns>
        public uint Write( uint addr, byte[] data, uint index )
            {
            // Only the start address is checked; the loop below stops at the page end or at the
            // end of data.
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address ||
                addr >= (long)_address + _size)
                return ( 0 );
            uint res = 0;
            uint firstIndexPage = addr - _address;
            while (firstIndexPage < _size)
                {
                // Stops when data runs out, so the return value is the number of bytes consumed,
                // at most the room left in the page.
                if (index >= data.Length)
                    break;
                // As in the other Write, erased-value bytes leave the existing content as it is
                // and do not mark the page Used.
                if (data[index] != _erasedValue)
                    {
                    _content[firstIndexPage] = data[index];
                    _nvmState = NvmContent.NvmState.Used;
                    }
                firstIndexPage++;
                index++;
                res++;
                }
            return ( res );
            }
        //----------------------------

        /// <summary>
        /// Считать данные
        /// </summary>
        /// <param name="addr"> Адрес </param>
        /// <param name="length"> Количество необходимых байтов </param>
        /// <returns> Запрашиваемые данные </returns>
        public byte[] Read( uint addr, uint length )
            {
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address ||
                addr >= (long)_address + _size)
                return ( null );
            uint firstIndexPage = addr - _address;
            // The length is clamped to the end of the page; callers go on to the next page for the
            // rest.
            if (length > _size - firstIndexPage)
                length = _size - firstIndexPage;
            // The result is a new array, so changing it does not affect the page content.
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = _content[firstIndexPage + i];
            return ( data );
            }
        //----------------------------

        /// <summary>
        /// Очистить страницу
        /// </summary>
        public void Clear()
            {
            // An unallocated page has no content array to fill.
            if (_nvmState == NvmContent.NvmState.Unused)
                return;
            for (int i = 0; i < _size; i++)
                _content[i] = _erasedValue;
            _nvmState = NvmContent.NvmState.Erased;
            }
        //----------------------------

        /// <summary>
        /// CRC16 страницы
        /// </summary>
        /// <returns> CRC16 </returns>
        public uint PageCrc(NvmContent.CrcType crc)
        {
            // An unallocated page gives 0.
            if (_nvmState == NvmContent.NvmState.Unused)
                return 0;
            uint res = 0;
            if ((crc == NvmContent.CrcType.Xor16) || (crc == NvmContent.CrcType.InvertedXor16))
            {
                // Assumes an even page size of at least two bytes, since bytes are taken in pairs.
                var value = (ushort)(_content[0] + (_content[1] << 8));
                uint crc32 = value;
                for (int i = 2; i <  _content.Length; i += 2)
                {
                    value = (ushort)(_content[i] + (_content[i + 1] << 8));
                    crc32 ^= value;
                }
                // The result is the XOR of all little-endian words. Example: words 0x1234 and
                // 0x00FF give 0x12CB. NvmContent inverts it for InvertedXor16.
                res = crc32;

            }
            return res;
        }
        }
    }
