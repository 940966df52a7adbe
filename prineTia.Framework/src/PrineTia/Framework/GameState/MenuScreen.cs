/*
 * The base class for keyboard-driven menu screens. A subclass supplies its entries through
 * AddMenuEntries, which LoadContent calls before loading each entry's content. Each frame,
 * HandleInput moves the selection (wrapping at both ends) or takes it from a focused entry, then
 * calls the highlight hook on a change and the select or cancel hooks. Update lays the entries out
 * top to bottom, starting from a point that moves between the on and off positions as the screen
 * transitions. Draw renders them in one sprite batch. The index _selectedEntry is the state that
 * ties input, layout and hooks together.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.GameState;

namespace PrineTia.Framework.GameState
{
    public abstract class MenuScreen : Screen
    {
        #region Attributes
        /// <summary>
        /// An index into _menuEntries. It starts at 0 and is not reset when LoadContent replaces
        /// the list.
        /// </summary>
        int _selectedEntry;
        string _fontName;
        List<MenuEntry> _menuEntries = new List<MenuEntry>();
        /// <summary>
        /// Where the first entry sits when the screen is fully shown (transition progress 0).
        /// </summary>
        Vector2 _menuPosition = new Vector2(100, 100);
        /// <summary>
        /// Where the first entry sits when the screen is fully off (transition progress 1).
        /// </summary>
        Vector2 _menuOffPosition = new Vector2(0, 100);
        Color _menuEntryColor = Color.White;
        Color _menuEntrySelectedColor = Color.Yellow;
        #endregion

        #region Properties
        public string FontName
        {
            get { return _fontName; }
        }

        public Vector2 MenuPosition
        {
            get { return _menuPosition; }
            set { _menuPosition = value; }
        }

        public Vector2 MenuOffPosition
        {
            get { return _menuOffPosition; }
            set { _menuOffPosition = value; }
        }

        public Color MenuEntryColor
        {
            get { return _menuEntryColor; }
            set { _menuEntryColor = value; }
        }

        public Color MenuEntrySelectedColor
        {
            get { return _menuEntrySelectedColor; }
            set { _menuEntrySelectedColor = value; }
        }
        #endregion

        #region Methods
        public MenuScreen(string fontName)
        {
            _fontName = fontName;

            // Half a second to slide in and half a second to slide out.
            TransitionOnTime = TimeSpan.FromSeconds(.5);
            TransitionOffTime = TimeSpan.FromSeconds(.5);
        }

        protected abstract List<MenuEntry> AddMenuEntries();

        /// <summary>
        /// Loads the menu entries
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            // Replaces the initial empty list with the subclass's entries; the loop below needs a
            // non-null list.
            _menuEntries = AddMenuEntries();

            foreach (MenuEntry menuEntry in _menuEntries)
            {
                menuEntry.LoadContent(Content);
            }
        }

        /// <summary>
        /// Unload the menu entries and their contents
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();

            foreach (MenuEntry menuEntry in _menuEntries)
            {
                // Null entries are skipped during unload.
                if (menuEntry != null)
                    menuEntry.UnloadContent();
            }
        }

        /// <summary>
        /// Handle input for the menu screen.  The base handler for user input checks what
        /// entry is in focus, if the user uses the up or down cursor keys then the base handler
        /// shifts the focus to a new menu entry.  If the user hits the enter key then the base
        /// handler calls OnSelectEntry for the type of menu entry it is.
        /// </summary>
        public override void HandleInput()
        {
            int lastSelectedEntry = _selectedEntry;

            if (InputState.MenuUp)
            {
                // Wraps around: with three entries, pressing up at 0 goes to 2 and pressing down
                // at 2 goes to 0.
                if (--_selectedEntry < 0)
                    _selectedEntry = _menuEntries.Count - 1;
            }
            else if (InputState.MenuDown)
            {
                if (++_selectedEntry >= _menuEntries.Count)
                    _selectedEntry = 0;
            }
            else
            {
                //Find the selected entry
                for (int i = 0; i < _menuEntries.Count; i++)
                    if (_menuEntries[i].IsFocused)
                    {
                        _selectedEntry = i;
                        break;
                    }
            }

            // The highlight hook fires only when the index actually changed this frame.
            if (_selectedEntry != lastSelectedEntry)
                OnHighlightEntry(_selectedEntry);

            // Select is checked first, so if select and cancel arrive in the same frame, only
            // select is handled.
            if (InputState.MenuSelect)
                OnSelectEntry(_selectedEntry);
            else if (InputState.MenuCancel)
                OnCancel();
        }

        /// <summary>
        /// This method is meant to be overrided incase you need to modify something that
        /// you need to change as you highlight different menu entries, for instance if you
        /// highlight a different menu entry then you want to play a new song.
        /// </summary>
        protected virtual void OnHighlightEntry(int entryIndex)
        {
            _menuEntries[entryIndex].InvokeHighlighted();
        }

        /// <summary>
        /// This method is meant to be overrided incase you need to take needed actions
        /// on selecting a certain menu entry, however if there are a lot of common
        /// cases when the action is taken then the InvokeSelected method of the menu
        /// entry can be registered with a function.
        /// </summary>
        protected virtual void OnSelectEntry(int entryIndex)
        {
            _menuEntries[entryIndex].InvokeSelected();
        }

        /// <summary>
        /// Notifies all listeners that the cancel key has been hit.  By default the screen
        /// is just exited.
        /// </summary>
        protected virtual void OnCancel()
        {
            // By default, cancel simply closes this screen.
            ExitScreen();
        }

        /// <summary>
        /// Update each menu entry, and the entry in focus is determined here as well.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Interpolate the position of the menu title.
            Vector2 position = Vector2.Lerp(_menuPosition, _menuOffPosition, (float)Math.Pow(TransitionProgress, 2));

            Vector2 entryPosition = position;

            // Update each menu entry.
            for (int i = 0; i < _menuEntries.Count; i++)
            {
                // An entry is drawn as selected only while this screen is active, so a covered
                // menu shows no highlight.
                bool isSelected = IsActive && (i == _selectedEntry);

                _menuEntries[i].Update(gameTime, isSelected, entryPosition);

                // Each entry starts below the previous one by that entry's height.
                entryPosition.Y += _menuEntries[i].GetHeight();
            }
        }

        /// <summary>
        /// Draw each menu entry.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // SaveState makes the sprite batch restore the device states on End, so drawing that
            // follows is not affected.
            ScreenManager.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);

            // Draw each menu entry in turn.
            foreach (MenuEntry menuEntry in _menuEntries)
            {
                menuEntry.Draw(gameTime, ScreenManager.SpriteBatch);
            }

            ScreenManager.SpriteBatch.End();
        }
        #endregion
    }
}
