using System;
using System.Linq;

namespace GaldaTro
    {
    /// <summary>
    /// Содержимое NVM памяти
    /// </summary>
    public class NvmContent
        {
        /// <summary>
        /// Читаемая или сгенерированная с помощью ПО информация
        /// из файла в формате *.hex
        /// </summary>
        public enum NvmState
            {
            /// <summary>
            /// Не доступна
            /// </summary>
            Unused,

            /// <summary>
            /// Стерта (всё есть 0xFF) если _erasedValue = 0xFF
            /// </summary>
            Erased,

            /// <summary>
            /// Есть данные
            /// </summary>
            Used
            }
        //----------------------------

        /// <summary>
        /// Размер образа NVM памяти
        /// </summary>
        private uint _size;

        /// <summary>
        /// Общее состояние памяти NVM
        /// </summary>
        private NvmState _state;

        /// <summary>
        /// Текущее состояние памяти NVM
        /// </summary>
        public NvmState State { get { return _state; } }

        /// <summary>
        /// Размер сектора
        /// </summary>
        private uint _sectorSize;

        /// <summary>
        /// Размер страницы образа памяти
        /// </summary>
        private uint _pageSize;

        /// <summary>
        /// Количество страниц в секторе
        /// </summary>
        private uint _pageCount;

        /// <summary>
        /// Стёртые значения памяти
        /// </summary>
        private byte _erasedValue = 0xFF;

        /// <summary>
        /// Секторы
        /// </summary>
        private NvmSector[] _sectors;

        /// <summary>
        /// Адрес начала
        /// </summary>
        private uint _address = 0xFFFFFFFF;
        //----------------------------

        /// <summary>
        /// Конструктор
        /// </summary>
        public NvmContent()
            {
            // Until Allocate runs, every read, write, state and checksum call rejects the request.
            _state = NvmState.Unused;
            }
        //----------------------------

        /// <summary>
        /// Распределить память 
        /// 
        /// </summary>
        /// <param name="addr"> Начальный адрес </param>
        /// <param name="sectorCount"> Количество секторов </param>
        /// <param name="pageCount"> Количество страниц в секторе </param>
        /// <param name="pageSize"> Размер страницы, байт </param>
        /// <param name="erasedValue"> Стирание памяти 0хFF </param>
        public void Allocate( uint addr, uint sectorCount,
                          uint pageCount, uint pageSize, byte erasedValue )
            {
            // Sectors are laid out back to back from addr. Example: 8 pages of 512 bytes give a
            // 4096-byte sector; 4 sectors at 0x1000 cover 0x1000 to 0x4FFF with _size 16384.
            _address = addr;
            _sectors = new NvmSector[sectorCount];
            _sectorSize = pageCount * pageSize;
            _size = sectorCount * _sectorSize;
            for (int i = 0; i < sectorCount; i++)
                {
                _sectors[i] = new NvmSector();
                // Each sector starts with its pages unallocated; pages are allocated on first
                // write or read.
                _sectors[i].Allocate( addr, pageCount, pageSize, erasedValue );
                addr += _sectorSize;
                }
            _state = NvmState.Erased;
            _pageSize = pageSize;
            _pageCount = pageCount;
            _erasedValue = erasedValue;
            }
        //----------------------------

        /// <summary>
        /// Очистить память
        /// </summary>
        public void Clear()
            {
            // Allocate must be called first, otherwise _sectors is null and this throws.
            for (int i = 0; i < _sectors.Length; i++)
                _sectors[i].Clear();
            _state = NvmState.Erased;
            }
        //----------------------------

        /// <summary>
        /// Записать значение в память
        /// </summary>
        /// <param name="addr"> Адрес </param>
        /// <param name="data"> Данные </param>
        public bool Write( uint addr, byte[] data )
            {
            // The whole block must lie inside the image; both ends are computed as long, so
            // neither sum can wrap.
            if (_state == NvmState.Unused || addr < _address ||
                addr + data.Length > (long)_address + _size)
                return ( false );
            // startAddress briefly holds the offset in the image to pick the first sector, then is
            // reused as the index into data.
            uint startAddress = addr - _address;
            uint sectIndex = startAddress / _sectorSize;
            UInt32 b = 0;
            // Example: with 4096-byte sectors at 0x1000, writing 100 bytes at 0x1FC0 puts 64 bytes
            // in sector 0 and the other 36 in sector 1.
            startAddress = 0;
            while (b < data.Length)
                {
                // Each sector writes from addr up to its own end and returns how many bytes it
                // took.
                UInt32 p = _sectors[sectIndex].Write( addr, data, startAddress );
                // A sector that takes nothing ends the write with false, though earlier sectors
                // keep what they received.
                if (p == 0) return ( false );
                _state = NvmState.Used;
                b += p;
                startAddress += p;
                addr += p;
                sectIndex++;
                }
            return ( true );
            }
        //----------------------------

        /// <summary>
        /// Чтение данных из памяти
        /// </summary>
        /// <param name="addr"> Адрес </param>
        /// <param name="length"> Количество читаемых байт </param>
        /// <returns> Страницу или null при неудаче </returns>
        public byte[] Read( uint addr, uint length )
            {
            // Unlike Write, a read may start inside the image and run past its end; the length is
            // clamped below.
            if (_state == NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( null );
            uint address = addr - _address;
            uint sector = address / _sectorSize;
            if (length > _size - address)
                length = _size - address;
            uint tb = 0;
            byte[] res = new byte[length];
            // Each pass reads from one sector; the sector stops at its own end, so the next pass
            // moves on to the following sector.
            while (tb < length)
                {
                // At most 16384 bytes are requested from a sector in one call.
                uint l = Math.Min( 16384u, length - tb );
                byte[] buf = _sectors[sector].Read( addr, l );
                // If a sector returns null, the loop stops and the rest of res stays zero.
                if (buf == null)
                    break;
                buf.CopyTo( res, tb );
                tb += (uint)buf.Length;
                addr += (uint)buf.Length;
                sector++;
                }
            return ( res );
            }
        //----------------------------

        /// <summary>
        /// Выдать статус сектора 
        /// </summary>
        /// <param name="addr"> Адрес в памяти </param>
        /// <returns> NvmState </returns>
        public NvmState SectorState( uint addr )
            {
            if (_state == NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( NvmState.Unused );
            uint sectIndex = ( addr - _address ) / _sectorSize;
            // Guards the sector index in case _size and _sectors.Length do not match.
            if (sectIndex >= _sectors.Length)
                return ( NvmState.Unused );
            return ( _sectors[sectIndex].State );
            }
        //----------------------------

        /// <summary>
        /// Выдать статус страницы 
        /// </summary>
        /// <param name="addr"> Адрес в памяти </param>
        /// <returns> NvmState </returns>
        public NvmState PageState( uint addr )
            {
            if (_state == NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( NvmState.Unused );
            uint sectIndex = ( addr - _address ) / _sectorSize;
            return ( _sectors[sectIndex].PageState( addr ) );
            }
        //----------------------------

        /// <summary>
        /// Рассчитать CRC страницы
        /// </summary>
        /// <param name="addr"> Абсолютный адрес страницы </param>
        /// <returns> Значение CRC </returns>
        public uint PageCrc( uint addr, CrcType crc )
            {
            // Out-of-range addresses give 0xFFFFFFFF, a value no 16-bit checksum can take.
            if (_state == NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return 0xFFFFFFFF;
            uint sectIndex = ( addr - _address ) / _sectorSize;

            uint rc=_sectors[sectIndex].PageCrc( addr, crc );
            if (crc == CrcType.InvertedXor16)
                rc^= 0xffff;
            return rc;
            }
        //----------------------------

        /// <summary>
        /// Рассчитать CRC области памяти
        /// </summary>
        /// <param name="crc"> Тип расчета CRC </param>
        /// <returns> Значение CRC </returns>
        public uint DeviceCrc(CrcType crc)
        {
            // Walks every page of every sector in address order, so the image must have been
            // allocated.
            uint crc32 = 0;
            uint addr = _address;
            bool first = true;
            foreach (var sector in _sectors)
            {
                for (uint i = 0; i < _pageCount; i++)
                {
                    // Only pages marked Used have their bytes read; other pages are counted as if
                    // filled with the erased value.
                    if (sector.PageState(addr) == NvmState.Used)
                    {
                        if (first)
                        {
                            // The first page met seeds the result; later pages are folded in with
                            // XOR.
                            crc32 = sector.PageCrc(addr, crc);
                            first = false;
                        }
                        else
                        {
                            var bytes = sector.Read(addr, _pageSize);
                            if ((crc == CrcType.Xor16) || (crc == CrcType.InvertedXor16))
                                for (int j = 0; j < bytes.Length; j += 2)
                                {
                                    // Bytes are paired little-endian: 0x34 followed by 0x12 gives
                                    // the word 0x1234. An odd page size would index past the end.
                                    var value = (ushort)(bytes[j] + (bytes[j + 1] << 8));
                                    crc32 ^= value;
                                }
                        }
                    }
                    else if ((crc == CrcType.Xor16) || (crc == CrcType.InvertedXor16))
                    {
                        // An erased page is a run of identical words, e.g. 0xFF gives 0xFFFF.
                        // Because XOR-ing an even number of equal words gives zero, a 512-byte
                        // erased page (256 words) adds nothing unless it is the first page.
                        uint crc_values = (uint)((_erasedValue << 8)  + _erasedValue);
                        for (int j = 0; j < _pageSize; j += 2)
                        {
                            if (first)
                            {
                                // Seeded plain, as NvmPage.PageCrc seeds a Used first page.
                                crc32 = crc_values;
                                first = false;
                            }
                            else
                                crc32 ^= crc_values;
                        }
                    }
                    addr += _pageSize;
                }
            }
            // Only the inverted variant flips the low 16 bits of the final result.
            if (crc == CrcType.InvertedXor16)
                crc32 ^= 0xffff;
            return crc32;
        }
        //----------------------------
        /// <summary>
        /// Типы расчета CRC
        /// </summary>
        public enum CrcType
        {
            Xor16,
            InvertedXor16
        }
    }
    }
