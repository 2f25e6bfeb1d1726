using System;
using System.Linq;

namespace Logos {
    /// <summary>
    /// Контейнер для параметров события сигнала.
    /// </summary>
    public sealed class SignalEventArgs : EventArgs {
        /// <summary>
        /// Хэш сигнала; по нему обработчик определяет, от какого сигнала сообщение.
        /// Хэшируется строка, которая в сообщении в редакторе является именем обработчика, по которому переходит управление программой.
        /// Например, при сигнале на другой черепахе с сообщением "Врагам g привет", хэшируется "OnSignalВрагам g привет".
        /// </summary>
        public int Hash { get; private set; }
        /// <summary>
        /// Имя сигнала, а вернее, его содержимое.
        /// Если сигнал передавался между черепахами с сообщением а+б, то этот параметр - "a+b".
        /// Данный параметр не следует использовать для определения того, какой сигнал пришел: чтобы выяснить, какой сигнал пригол, сравниваем Hash с хэшем строки до передачи сигнала.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Данные, передаваемые с сигналом.
        /// </summary>
        public object Data { get; private set; }
        /// <summary>
        /// Черепаха, отправившая сигнал.
        /// Если сигнал был отправлен с сайта, а не черепахой, то null.
        /// </summary>
        public TurtleControl Turtle { get; private set; }
        /// <summary>
        /// Список задач, использующийся в обработчиках сигналов.
        /// </summary>
        public SignalTaskList Tasks { get; private set; }

        /// <summary>
        /// Конструктор класса SignalEventArgs.
        /// </summary>
        /// <param name="hash">Хэш сигнала; если передаётся, он должен совпадать с (EventHandleNames.ONSIGNAL + name).GetHashCode(). Можно передать 0, тогда он посчитается в конструкторе.</param>
        /// <param name="name">Имя сигнала, а вернее, его содержимое.</param>
        /// <param name="data">Данные, передаваемые с сигналом.</param>
        /// <param name="t">Черепаха, вызвавшая сигнал. Если сигнал с сайта, то null.</param>
        /// <param name="tlist">Список задач, использующийся в обработчиках сигналов.</param>
        public SignalEventArgs(int hash, string name, object data, TurtleControl t, SignalTaskList tlist = null) {
            // Tasks may be null because the list parameter is optional.
            Name = name;
            Data = data;
            Turtle = t;
            Tasks = tlist;
            // Zero is the marker for "compute it here". A real hash that happens to equal zero is
            // recomputed, which gives the same value when the caller used the same formula.
            if (hash != 0) {
                Hash = hash;
                return;
            }
            // The name is lowercased before hashing, so signals that differ only in letter case
            // get the same hash. A caller that passes its own hash must build it the same way
            // (ONSIGNAL prefix plus name, lowercased) or comparisons against Hash will not match.
            // ToLower follows the current culture, and string hash codes are not guaranteed stable
            // across processes, so compare only hashes produced in the same run.
            Hash = (Functions.EventHandleNames.ONSIGNAL + name).ToLower().GetHashCode();
        }

        /// <summary>
        /// Словестное описание, что есть сигнал (в основном, для отладки).
        /// </summary>
        /// <returns>Описание.</returns>
        public override string ToString() {
            string txt = string.Format("Signal \"{0}\"", Name);
            // Turtle is null for signals that did not come from a turtle, and then the sender part
            // is left out.
            if (Turtle != null) {
                txt += string.Format(" from turtle \"{0}\"", Turtle);
            }
            return txt + '.';
        }
    }
    /// <summary>
    /// Контейнер для параметров события, связанного с мышью.
    /// </summary>
    public sealed class MouseActionEvArgs : EventArgs {
        /// <summary>
        /// Битовые флаги, хранящие нажатые кнопки мыши.
        /// </summary>
        [Flags]
        public enum Button : int {
            /// <summary>
            /// Each button owns a separate bit so several can be combined. For example, Left |
            /// Right = 0x05.
            /// </summary>
            None = 0x00,
            Left = 0x01,
            Middle = 0x02,
            Right = 0x04,
        }

        /// <summary>
        /// В каких кнопках поменялись состояния.
        /// </summary>
        public Button NowUsed { get; private set; }
        /// <summary>
        /// Какие кнопки нажаты.
        /// </summary>
        public Button State { get; private set; }
        /// <summary>
        /// Черепаха, по которой был клик или в которую попал курсор.
        /// </summary>
        public TurtleControl Turtle { get; private set; }

        /// <summary>
        /// x, в локальной системе координат игры.
        /// </summary>
        public double X { get; private set; }
        /// <summary>
        /// y, в локальной системе координат игры.
        /// </summary>
        public double Y { get; private set; }

        /// <summary>
        /// Конструктор класса MouseActionEvArgs.
        /// </summary>
        /// <param name="x">x, в локальной системе координат игры.</param>
        /// <param name="y">y, в локальной системе координат игры.</param>
        /// <param name="bUsed">В каких кнопках поменялись состояния.</param>
        /// <param name="bState">Какие кнопки нажаты.</param>
        /// <param name="t">Черепаха, по которой был клик или в которую попал курсор.</param>
        public MouseActionEvArgs(float x, float y, Button bUsed, Button bState, TurtleControl t = null) {
            // The float coordinates are widened to double for storage.
            X = x; Y = y;
            NowUsed = bUsed;
            State = bState;
            Turtle = t;
        }

        /// <summary>
        /// Словестное описание, что есть событие, связанное с мышью (в основном, для отладки).
        /// </summary>
        /// <returns>Описание.</returns>
        public override string ToString() {
            // Only NowUsed, the buttons whose state changed, is printed; State is not part of the
            // text.
            if (Turtle != null) {
                return string.Format("Mouse at ({0}; {1}), button {2}; turtle {3}.", X, Y, NowUsed, Turtle);
            }
            return string.Format("Mouse at ({0}; {1}), button {2}.", X, Y, NowUsed);
        }
    }
    /// <summary>
    /// Контейнер для параметров события клавиатуры.
    /// </summary>
    public sealed class KeyActionEvArgs : EventArgs {
        /// <summary>
        /// Битовые флаги, хранящие нажатые дополнительные модификаторы.
        /// </summary>
        [Flags]
        public enum Modifiers : int {
            None = 0x00,
            Shift = 0x01,
            Alt = 0x02,
            /// <summary>
            /// Control is an alias with the same bit as Ctrl, so testing either name matches the
            /// same key.
            /// </summary>
            Ctrl = 0x04, Control = Ctrl,
        }

        /// <summary>
        /// Нажатые дополнительные модификаторы.
        /// </summary>
        public Modifiers ModifierKeys { get; private set; }
        /// <summary>
        /// Нажатая клавиша.
        /// </summary>
        public string Key { get; private set; }
        /// <summary>
        /// Код нажатой клавиши, присвоенный Microsoft.
        /// </summary>
        public int Code { get; private set; }

        /// <summary>
        /// Конструктор класса KeyActionEvArgs.
        /// </summary>
        /// <param name="c">Код нажатой клавиши, присвоенный Microsoft.</param>
        /// <param name="k">Нажатая клавиша.</param>
        /// <param name="m">Нажатые дополнительные модификаторы.</param>
        public KeyActionEvArgs(int c, string k, Modifiers m = Modifiers.None) {
            Code = c; Key = k;
            ModifierKeys = m;
        }

        /// <summary>
        /// Словестное описание, что есть событие клавиатуры (в основном, для отладки).
        /// </summary>
        /// <returns>Описание.</returns>
        public override string ToString() {
            string txt = Key;
            if (ModifierKeys != Modifiers.None) {
                // Each modifier is prepended, so the last one checked ends up first. With Shift,
                // Ctrl and Alt held on key "K" the result is "Alt+Ctrl+Shift+K".
                if (ModifierKeys.HasFlag(Modifiers.Shift)) txt = "Shift+" + txt;
                if (ModifierKeys.HasFlag(Modifiers.Ctrl)) txt = "Ctrl+" + txt;
                if (ModifierKeys.HasFlag(Modifiers.Alt)) txt = "Alt+" + txt;
            }
            return txt;
        }
    }
    /// <summary>
    /// Контейнер для параметров события столкновения с черепахой.
    /// </summary>
    public sealed class TurtleCollisionEventArgs : EventArgs {
        /// <summary>
        /// С какой черепахой столкновение.
        /// </summary>
        public TurtleControl OtherTurtle { get; private set; }
        /// <summary>
        /// Направление, по которому произошло отталкивание.
        /// </summary>
        public Vector3 VDir { get; private set; }
        /// <summary>
        /// На каком расстоянии были черепахи при соударении.
        /// </summary>
        public double AtDistance { get; private set; }

        /// <summary>
        /// Конструктор класса TurtleCollisionEventArgs.
        /// </summary>
        /// <param name="t">С какой черепахой столкновение.</param>
        /// <param name="v">Направление, по которому произошло отталкивание.</param>
        /// <param name="d">На каком расстоянии были черепахи при соударении.</param>
        public TurtleCollisionEventArgs(TurtleControl t, Vector3 v, double d) {
            // The vector is stored as given, and no normalisation or sign change is applied,
            // unlike the interaction event.
            VDir = v;
            OtherTurtle = t;
            AtDistance = d;
        }

        /// <summary>
        /// Словестное описание, что есть событие столкновения с черепахой (в основном, для отладки).
        /// </summary>
        /// <returns>Описание.</returns>
        public override string ToString() {
            // OtherTurtle must be non-null here, since it is dereferenced directly. The distance
            // is formatted with Configuration.NumFormat.
            return "With " + OtherTurtle.ToString() + " at d = " + AtDistance.ToString(Configuration.NumFormat) + ".";
        }
    }
    /// <summary>
    /// Контейнер для параметров события близкого или дистанционного обмена импульсом с черепахой.
    /// </summary>
    public sealed class TurtleInteractionEventArgs : EventArgs {
        /// <summary>
        /// С какой черепахой столкновение.
        /// </summary>
        public TurtleControl OtherTurtle { get; private set; }
        /// <summary>
        /// Какое расстояние было между черепахами.
        /// </summary>
        public double DRest { get; private set; }
        /// <summary>
        /// Направление, по которому произошло отталкивание.
        /// </summary>
        public Vector3 VDir { get; private set; }
        /// <summary>
        /// Величина обмена импульсом (всегда неотрицательна; знак учтён в направлении VDir).
        /// </summary>
        public double Mag { get; private set; }

        /// <summary>
        /// Конструктор класса TurtleInteractionEventArgs.
        /// </summary>
        /// <param name="t">С какой черепахой столкновение.</param>
        /// <param name="v">Направление, по которому произошло отталкивание.</param>
        /// <param name="m">Отрицательно, если черепаха притянулась к другой, положительно - если оттолкнулась.</param>
        /// <param name="d">Какое расстояние было между черепахами.</param>
        public TurtleInteractionEventArgs(TurtleControl t, Vector3 v, double m, double d) {
            OtherTurtle = t;
            // Hash and magnitude are normalised so Mag is never negative and the sign moves into
            // the direction. For example, m = -2 and v = (1, 0, 0) give VDir = (-1, 0, 0) and Mag
            // = 2. Zero takes this branch and keeps v unchanged.
            if (m >= 0) {
                VDir = v; Mag = m;
            } else {
                VDir = new Vector3(-v.X, -v.Y, -v.Z);
                Mag = -m;
            }
            DRest = d;
        }

        /// <summary>
        /// Словестное описание, что есть событие близкого или дистанционного обмена импульсом с черепахой (в основном, для отладки).
        /// </summary>
        /// <returns>Описание.</returns>
        public override string ToString() {
            // OtherTurtle must be non-null here. Mag is printed without sign, because the sign was
            // folded into VDir by the constructor.
            return "Exchange " + Mag.ToString(Configuration.NumFormat) + " with " + OtherTurtle.ToString() + ".";
        }
    }
    /// <summary>
    /// Контейнер для параметров события столкновения со стеной.
    /// </summary>
    public sealed class WallCollisionEventArgs : EventArgs {
        /// <summary>
        /// На какую стену налетела черепаха.
        /// </summary>
        public Wall WallCollided { get; private set; }
        /// <summary>
        /// Какое расстояние было до стены.
        /// </summary>
        public double DRest { get; private set; }
        /// <summary>
        /// Направление, по которому произошло отталкивание.
        /// </summary>
        public Vector3 VDir { get; private set; }

        /// <summary>
        /// Конструктор класса WallCollisionEventArgs.
        /// </summary>
        /// <param name="w">На какую стену налетела черепаха.</param>
        /// <param name="d">Какое расстояние было до стены.</param>
        /// <param name="v">Направление, по которому произошло отталкивание.</param>
        public WallCollisionEventArgs(Wall w, double d, Vector3 v) {
            WallCollided = w;
            VDir = v;
            DRest = d;
        }

        /// <summary>
        /// Словестное описание, что есть событие столкновения со стеной (в основном, для отладки).
        /// </summary>
        /// <returns>Описание.</returns>
        public override string ToString() {
            // WallCollided must be non-null here, since it is dereferenced directly.
            return "On " + WallCollided.ToString() + " wall.";
        }
    }
}
