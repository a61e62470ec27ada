using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using GaldaTro.BootstrapLoader;
using GaldaTro.Settings;
using GaldaTro.ViewModels;
using GaldaTro.Windows;

namespace GaldaTro
    {
    /// <summary>
    /// Общие параметры приложения
    /// </summary>
    public static class AppComponents
        {
        /// <summary>
        /// Делегат отправляемый при изменениии конфигурации
        /// </summary>
        public delegate void ConfigurationChangedDelegate();
        /// <summary>
        /// Делегат, отправляемый при изменении состояния соединения
        /// </summary>
        public delegate void ConnectionStateChangedDelegate();

        /// <summary>
        /// Делегат, отправляемый при загрузке файла
        /// </summary>
        public delegate void HexFileLoadedDelegate();

        /// <summary>
        /// Делегат, отправляемый при добавлении сообщений
        /// </summary>
        public delegate void MessageCollectionChangedDelegate();

        //---------------------------------------------------------

        /// <summary>
        /// Изменение конфигурации
        /// </summary>
        public static ConfigurationChangedDelegate ConfigurationChanged;

        /// <summary>
        /// Изменение состояния соединения
        /// </summary>
        public static ConnectionStateChangedDelegate ConnectionStateChanged;

        /// <summary>
        /// Загрузка файла
        /// </summary>
        public static HexFileLoadedDelegate HexFileLoaded;

        /// <summary>
        /// Выполнение основных действий
        /// </summary>
        public static ExecExpertActionDelegate ExecExpertAction;

        /// <summary>
        /// Обновление позиции в прогресс-баре
        /// </summary>
        public static SetProgressDelegate SetProgressValue;

        /// <summary>
        /// Добавление сообщений
        /// </summary>
        public static MessageCollectionChangedDelegate MessageCollectionChanged;

        /// <summary>
        /// Обновление полей
        /// </summary>
        public static RefreshFieldsDelegate RefreshFields;

        //---------------------------------------------------------

        /// <summary>
        /// Общее окно приложения
        /// </summary>
        public static Window ActiveWindow { get; set; }

        /// <summary>
        /// Окно RENRIZA_Expert_Tool
        /// </summary>
        public static MainWindow Expert_MainWindow { get; set; }

        /// <summary>
        /// Окно RENRIZA_Basic_Tool
        /// </summary>
        public static BasicWindow Basic_MainWindow { get; set; }

        /// <summary>
        /// Конфигурация RENRIZA
        /// </summary>
        public static RenrizaConfiguration RenrizaConfiguration { get; set; }

        /// <summary>
        /// Интерфейс Bootstrap Loader
        /// </summary>
        public static RenrizaInterface RenrizaInterface { get; set; }

        /// <summary>
        /// Общие параметры
        /// </summary>
        public static CommonDataViewModel CommonDataViewModel { get; private set; }

        /// <summary>
        /// Файловые параметры приложения
        /// </summary>
        public static XmlSettings XmlSettings { get; set; }
        //---------------------------------------------------------

        /// <summary>
        /// Конструктор
        /// </summary>
        static AppComponents()
            {
            try
                {
                // CommonDataViewModel is created first because the next lines read the "verbose"
                // parameter from it.
                CommonDataViewModel = new CommonDataViewModel();
                RenrizaInterface = new RenrizaInterface();
                // Verbose is read once here, so later changes to the "verbose" parameter do not
                // reach this RenrizaInterface unless it is set again.
                RenrizaInterface.Verbose = AppComponents.CommonDataViewModel.GetParamBool("verbose");
                RenrizaConfiguration = new RenrizaConfiguration();
                }
            catch (System.Exception ex)
                {
                // The static constructor runs on first use of AppComponents, so this box can
                // appear before any window exists.
                MessageBox.Show(
                    $"{ex.Message}",
                    $"RENRIZA Tool Critical initialization error\n",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                    );
                // The exception is rethrown, so first access fails with
                // TypeInitializationException and AppComponents stays unusable for the rest of the
                // process.
                throw;
                }
            }
        //---------------------------------------------------------

        /// <summary>
        /// Действия с обработкой данных из файла
        /// </summary>
        public enum ExpertAction
            {
            WriteNacNad,
            RefreshNacNad
            }

        /// <summary>
        /// Делегат, отправляемый при выполнении основных действий
        /// </summary>
        public delegate void ExecExpertActionDelegate( ExpertAction action );

        /// <summary>
        /// Делегат, обновляющий отображение позиции в прогресс-баре
        /// </summary>
        public delegate void SetProgressDelegate( int pos );

        /// <summary>
        /// Цвет сообющений отображаемых в прогресс-баре
        /// </summary>
        public static Color MessageColorText = Colors.Black;
        /// <summary>
        /// Цвет сообющений отображаемых в прогресс-баре
        /// </summary>
        public static Color MessageColorInfo = Colors.Blue;
        /// <summary>
        /// Цвет сообющений отображаемых в прогресс-баре
        /// </summary>
        public static Color MessageColorError = Colors.Red;
        /// <summary>
        /// Цвет сообющений отображаемых в прогресс-баре
        /// </summary>
        public static Color MessageColorComment = Colors.DarkSlateGray;
        //-----------------------------------

        /// <summary>
        /// Класс хранения теста 
        /// </summary>
        public class Element
            {
            /// <summary>
            /// Both fields are set only in the constructor; Pattern returns the same array, not a
            /// copy.
            /// </summary>
            private string _text;
            private uint[] _pattern;

            /// <summary>
            /// Текст теста, отображаемый в комбо-листе
            /// </summary>
            public string Text { get { return (_text); } }

            /// <summary>
            /// Коды тестов
            /// </summary>
            public uint[] Pattern { get { return (_pattern); } }

            /// <summary>
            /// Builds one test from an XML element; the NAME attribute must be present or the
            /// .Value access throws.
            /// </summary>
            public Element( XElement el )
                {
                _text = el.Attribute( "NAME" ).Value;
                // Descendants collects TestValue elements at any depth, in document order, and
                // that order is kept in Pattern.
                var p = new List<ElementValue>( from lnk in el.Descendants( "TestValue" )
                                                select new ElementValue( lnk ) );
                // Only the VALUE of each TestValue is kept; its ID is parsed but not stored here.
                // With no TestValue elements the pattern is an empty array.
                _pattern = new uint[p.Count];
                int i = 0;
                foreach (var s in p)
                    _pattern[i++] = s.Pattern;
                }
            }
        //-----------------------------------

        /// <summary>
        /// Элемент теста
        /// </summary>
        public class ElementValue
            {
            private uint _id;
            private uint _pattern;

            /// <summary>
            /// Id, MasterSI DSL
            /// </summary>
            public uint Id { get { return ( _id ); } }

            /// <summary>
            /// Pattern, MasterSI DSL
            /// </summary>
            public uint Pattern { get { return ( _pattern ); } }

            /// <summary>
            /// Both ID and VALUE attributes must be present, otherwise .Value on a missing
            /// attribute throws.
            /// </summary>
            public ElementValue( XElement el )
                {
                // ID is parsed with Utils.ConvertDec and VALUE with Utils.ConvertHex, so the two
                // attributes use different number notations.
                _id = Utils.ConvertDec( el.Attribute( "ID" ).Value );
                _pattern = Utils.ConvertHex( el.Attribute( "VALUE" ).Value );
                }
            }
        //-----------------------------------

        /// <summary>
        /// Список тестов
        /// </summary>
        public static List<Element> Elements = new List<Element>();
        //---------------------------------------------------------

        }
    }
