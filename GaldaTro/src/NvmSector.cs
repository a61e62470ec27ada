using System;

namespace GaldaTro
    {
    /// <summary>
    /// Сектор памяти содержит массив страниц
    /// </summary>
    public class NvmSector
        {
        /// <summary>
        /// Значение байтов, если он не задан
        /// </summary>
        private byte _erasedValue = 0xFF;

        /// <summary>
        /// Адрес начала
        /// </summary>
        private UInt32 _address = 0xFFFFFFFF;

        /// <summary>
        /// Размер образа
        /// </summary>
        private UInt32 _size;

        /// <summary>
        /// Состояние секции данных
        /// </summary>
        private NvmContent.NvmState _nvmState;

        /// <summary>
        /// Состояние секции данных
        /// </summary>
        public NvmContent.NvmState State { get { return ( _nvmState ); } }

        /// <summary>
        /// массив страниц
        /// </summary>
        private NvmPage[] _pages;

        /// <summary>
        /// Количество страниц в секторе
        /// </summary>
        private UInt32 _pageCount;

        /// <summary>
        /// Размер страницы в байтах
        /// </summary>
        private UInt32 _pageSize;
        //----------------------------

        /// <summary>
        /// Конструктор
        /// </summary>
        public NvmSector()
            {
            _nvmState = NvmContent.NvmState.Unused;
            }
        //----------------------------

        /// <summary>
        /// Распределить память
        /// </summary>
        /// <param name="baseAddress"> Базовый адрес </param>
        /// <param name="pageCount"> Количество страниц </param>
        /// <param name="pageSize"> Размер страницы </param>
        /// <param name="erasedValue"> Значение стёртой памяти </param>
        public void Allocate( UInt32 baseAddress, UInt32 pageCount, UInt32 pageSize,
                              byte erasedValue )
            {
            // Pages are created Unused; each is allocated on first write or read, so Clear below
            // only sets the sector state.
            _pages = new NvmPage[pageCount];
            _address = baseAddress;
            _size = pageSize * pageCount;
            _pageCount = pageCount;
            _pageSize = pageSize;
            _erasedValue = erasedValue;
            _nvmState = NvmContent.NvmState.Erased;

            for (UInt32 i = 0; i < _pageCount; i++)
                _pages[i] = new NvmPage();
            Clear();
            }
        //----------------------------

        /// <summary>
        /// Перезаписать данные
        /// </summary>
        /// <param name="addr"> Адрес </param>
        /// <param name="data"> Данные для внесения в образ </param>
        public bool Write( UInt32 addr, byte[] data )
            {
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address ||
                addr + data.Length > (long)_address + _size)
                return ( false );
            UInt32 pageIndex = ( addr - _address ) / _pageSize;
            UInt32 datai = 0;
            while (datai < data.Length)
                {
                // The range check above keeps pageIndex within the sector for this loop.
                if (_pages[pageIndex].State == NvmContent.NvmState.Unused)
                    _pages[pageIndex].Allocate( _address + pageIndex * _pageSize,
                        _pageSize, _erasedValue );
                UInt32 p = _pages[pageIndex].Write( addr, data, datai );
                if (p == 0)
                    break;
                datai += p;
                addr += p;
                pageIndex++;
                }
            // Returns true even if a page took no bytes and the loop stopped early.
            _nvmState = NvmContent.NvmState.Used;
            return ( true );
            }
        //----------------------------

        /// <summary>
        /// Перезапись данных
        /// </summary>
        /// <param name="addr"> Абсолютный адрес </param>
        /// <param name="data"> Данные записи </param>
        /// <param name="pos"> Позиция в массиве данных, с какой писать </param>
        /// <returns> Количество записанных байт </returns>
        public UInt32 Write( UInt32 addr, byte[] data, UInt32 pos )
            {
            // Only the start address is checked; the loop stops at the last page of the sector.
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( 0 );
            UInt32 pageIndex = ( addr - _address ) / _pageSize;
            UInt32 n = 0;
            // pos is where this sector starts reading in data; n counts bytes taken so far.
            while (n < data.Length - pos)
                {
                if (_pages[pageIndex].State == NvmContent.NvmState.Unused)
                    {
                    _pages[pageIndex].Allocate( _address + pageIndex * _pageSize,
                        _pageSize, _erasedValue );
                    }
                UInt32 p = _pages[pageIndex].Write( addr, data, pos + n );
                if (p == 0)
                    break;
                n += p;
                // After the first page, addr lands on the start of the next page.
                addr += p;
                pageIndex++;
                if (pageIndex >= _pages.Length)
                    break;
                }
            // The sector is marked Used whenever the start address is in range, even if every byte
            // equalled the erased value and the pages stayed Erased.
            _nvmState = NvmContent.NvmState.Used;
            return ( n );
            }
        //----------------------------

        /// <summary>
        /// Считать данные
        /// </summary>
        /// <param name="addr"> Адрес </param>
        /// <param name="length"> Количество необходимых байтов </param>
        /// <returns> Запрашиваемые данные </returns>
        public byte[] Read( UInt32 addr, UInt32 length )
            {
            // The start must lie inside the sector; a read that runs past the sector end is
            // shortened below.
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( null );
            if ((long)addr + length > (long)_address + _size)
                length = _address + _size - addr;
            UInt32 pageIndex = ( addr - _address ) / _pageSize;
            UInt32 tb = 0;
            byte[] res = new byte[length];

            while (tb < length)
                {
                // Reading an unallocated page allocates it first, so never-written space reads
                // back as the erased value.
                if (_pages[pageIndex].State == NvmContent.NvmState.Unused)
                    _pages[pageIndex].Allocate( _address + pageIndex * _pageSize, _pageSize, _erasedValue );
                byte[] data = _pages[pageIndex].Read( addr, length - tb );
                if (data == null)
                    break;
                data.CopyTo( res, tb );
                tb += (uint)data.Length;
                addr += (uint)data.Length;
                pageIndex++;
                }
            return ( res );
            }
        //----------------------------

        /// <summary>
        /// Выдать статус страницы 
        /// </summary>
        /// <param name="addr"> Адрес в памяти </param>
        /// <returns> NvmState </returns>
        public NvmContent.NvmState PageState( uint addr )
            {
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( NvmContent.NvmState.Unused );
            uint pageIndex = ( addr - _address ) / _pageSize;
            // Guards the page index in case _size and _pageCount do not match.
            if (pageIndex >= _pageCount)
                return ( NvmContent.NvmState.Unused );
            return ( _pages[pageIndex].State );
            }
        //----------------------------

        /// <summary>
        /// Рассчитать CRC страницы
        /// </summary>
        /// <param name="addr"> Абсолютный адрес страницы </param>
        /// <returns> Значение CRC </returns>
        public uint PageCrc( uint addr, NvmContent.CrcType crc )
            {
            // Out-of-range addresses give 0, the same value an Unused page gives.
            if (_nvmState == NvmContent.NvmState.Unused || addr < _address || addr >= (long)_address + _size)
                return ( 0 );
            uint pageIndex = ( addr - _address ) / _pageSize;
            if (pageIndex >= _pageCount)
                return ( 0 );
            return ( _pages[pageIndex].PageCrc( crc ) );
            }
        //----------------------------

        /// <summary>
        /// Произвести стирание целого сектора
        /// </summary>
        public void Clear()
            {
            if (_nvmState == NvmContent.NvmState.Unused)
                return;
            // Unallocated pages are skipped; they already read back as erased once allocated.
            for (int i = 0; i < _pageCount; i++)
                if (_pages[i].State == NvmContent.NvmState.Unused)
                    continue;
                else
                    _pages[i].Clear();
            _nvmState = NvmContent.NvmState.Erased;
            }
        }
    }
