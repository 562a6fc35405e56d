// Stand-in for RAGENativeUI's MenuPool (not the real library): the plugin calls ProcessMenus every
// frame; it acts once per key press on the visible menu and prints that menu as text when it changes.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RAGENativeUI
{
    public class MenuPool
    {
        private static readonly Keys[] MenuKeys = { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Enter, Keys.Back, Keys.Escape };

        private readonly List<UIMenu> _menus = new List<UIMenu>();
        private readonly HashSet<Keys> _keysDownLastTime = new HashSet<Keys>();
        private string _lastDrawing;

        public void Add(UIMenu menu)
        {
            _menus.Add(menu);
        }

        /// <summary>
        /// RAGENativeUI processes input for every visible menu and draws each one on screen every
        /// frame; this stub acts only on the last-added visible menu, reads only these keyboard
        /// keys, and prints that menu as text only when its text changes.
        /// </summary>
        public void ProcessMenus()
        {
            foreach (Keys key in MenuKeys)
            {
                bool down = Rage.Game.IsKeyDown(key);
                bool pressed = down && !_keysDownLastTime.Contains(key);
                if (down)
                {
                    _keysDownLastTime.Add(key);
                }
                else
                {
                    _keysDownLastTime.Remove(key);
                }

                UIMenu menu = FindVisibleMenu();
                if (pressed && menu != null)
                {
                    Act(menu, key);
                }
            }

            Draw();
        }

        private static void Act(UIMenu menu, Keys key)
        {
            switch (key)
            {
                case Keys.Up:
                    menu.MoveSelection(-1);
                    break;
                case Keys.Down:
                    menu.MoveSelection(1);
                    break;
                case Keys.Left:
                    menu.ChangeValue(-1);
                    break;
                case Keys.Right:
                    menu.ChangeValue(1);
                    break;
                case Keys.Enter:
                    menu.Select();
                    break;
                case Keys.Back:
                case Keys.Escape:
                    menu.GoBack();
                    break;
            }
        }

        private UIMenu FindVisibleMenu()
        {
            for (int i = _menus.Count - 1; i >= 0; i--)
            {
                if (_menus[i].Visible)
                {
                    return _menus[i];
                }
            }

            return null;
        }

        private void Draw()
        {
            UIMenu menu = FindVisibleMenu();
            if (menu == null)
            {
                if (_lastDrawing != null)
                {
                    Rage.RageHost.Print("menu", "(menu closed)");
                    _lastDrawing = null;
                }

                return;
            }

            string drawing = menu.Draw();
            if (drawing == _lastDrawing)
            {
                return;
            }

            _lastDrawing = drawing;
            foreach (string line in drawing.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None))
            {
                if (line.Length > 0)
                {
                    Rage.RageHost.Print("menu", line);
                }
            }
        }
    }
}
