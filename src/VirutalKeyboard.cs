/*
 * Shows an on-screen keyboard whose keys come from string lists bound to ItemsControls. The lists
 * are shuffled into a random order at construction and on every Shift click. Clicking a key raises
 * VirtualKeypadTextChanged with the key's text in UserState, and Backspace sends the string Back
 * instead. Caps flips the case of the three letter rows, while digits and symbols keep their text.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IxtaVel
{
    public partial class VirutalKeyboard : UserControl
    {
        /// <summary>
        /// Subscribers receive a null sender and must read the key from the event args' UserState.
        /// </summary>
        public event EventHandler<LoadXapCompletedEventArgs> VirtualKeypadTextChanged;

        /// <summary>
        /// ShuffleKeys and ToggleCase replace these lists rather than edit them, so the current
        /// order and case live in these fields between calls.
        /// </summary>
        List<String> SpecialCharacters = new List<string>() { "~", "!", "@", "#", "$", "%", "&", "*", "(", "^", ")", "-", "+" };
        List<String> CharactersFirstRow = new List<string>() { "i", "o", "u", "e", "p", "r", "q", "t", "w", "y" };
        List<String> CharactersSecondRow = new List<string>() { "j", "a", "d", "k", "s", "l", "g", "f", "h" };
        List<String> CharactersThirdRow = new List<string>() { "n", "v", "b", "c", "z", "x", "m" };
        List<String> Numerics = new List<string>() { "=", "-", "0", "7", "8", "9", "4", "5", "6", "1", "2", "3" };

        public VirutalKeyboard()
        {
            InitializeComponent();
            ShuffleKeys();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            // A key whose content is empty raises nothing.
            if (!String.IsNullOrEmpty(button.Content.ToString()))
            {
                if (VirtualKeypadTextChanged != null)
                {
                    var keyArgs = new LoadXapCompletedEventArgs();
                    keyArgs.UserState = button.Content;
                    VirtualKeypadTextChanged(null, keyArgs);
                }
            }
        }

        /// <summary>
        /// Shift reshuffles the layout instead of changing case.
        /// </summary>
        private void Shift_Click(object sender, RoutedEventArgs e)
        {
            ShuffleKeys();
        }

        private void Caps_Click(object sender, RoutedEventArgs e)
        {
            ToggleCase();
        }

        private void BackSpace_Click(object sender, RoutedEventArgs e)
        {
            if (VirtualKeypadTextChanged != null)
            {
                var keyArgs = new LoadXapCompletedEventArgs();
                keyArgs.UserState = "Back";
                VirtualKeypadTextChanged(null, keyArgs);
            }
        }

        private void ToggleCase()
        {
            // Each entry is one character, so flipping its first char flips the key: a becomes A
            // and A becomes a. A later shuffle keeps this case because it reorders these same
            // lists.
            CharactersFirstRow = CharactersFirstRow.Select(a => (char.IsUpper(a[0]) ? char.ToLower(a[0]).ToString() : char.ToUpper(a[0]).ToString())).ToList();
            CharactersSecondRow = CharactersSecondRow.Select(a => (char.IsUpper(a[0]) ? char.ToLower(a[0]).ToString() : char.ToUpper(a[0]).ToString())).ToList();
            CharactersThirdRow = CharactersThirdRow.Select(a => (char.IsUpper(a[0]) ? char.ToLower(a[0]).ToString() : char.ToUpper(a[0]).ToString())).ToList();

            // New list instances are assigned, so each ItemsControl rebuilds its keys with the
            // flipped text.
            ItemsControlCharactersFirstRow.ItemsSource = CharactersFirstRow;
            ItemsControlCharactersSecondRow.ItemsSource = CharactersSecondRow;
            ItemsControlCharactersThirdRow.ItemsSource = CharactersThirdRow;
        }

        private void ToggleCaseCharacterGrid(Grid grid)
        {
			foreach (UIElement character in grid.Children)
			{
				// Matches only the exact Button type, so subclasses of Button are skipped.
				if (character.GetType() == new Button().GetType())
				{
					var button = character as Button;
					if (button.Content.ToString().Length == 1)
					{
						char letter = button.Content.ToString()[0];

						// letter is read once before both checks, so a key flips exactly once:
						// after a lowercase key is raised, the second test still sees the original
						// lowercase char.
						if (Char.IsLetter(letter) && Char.IsLower(letter))
							button.Content = letter.ToString().ToUpper();

						if (Char.IsLetter(letter) && Char.IsUpper(letter))
							button.Content = letter.ToString().ToLower();
					}
				}
			}
        }

        private void ShuffleKeys()
        {
            // Sorting by a fresh Guid for each element gives the list a new random order on every
            // call.
            CharactersFirstRow = CharactersFirstRow.OrderBy(a => Guid.NewGuid()).ToList();
            CharactersSecondRow = CharactersSecondRow.OrderBy(a => Guid.NewGuid()).ToList();
            CharactersThirdRow = CharactersThirdRow.OrderBy(a => Guid.NewGuid()).ToList();
            SpecialCharacters = SpecialCharacters.OrderBy(a => Guid.NewGuid()).ToList();
            Numerics = Numerics.OrderBy(a => Guid.NewGuid()).ToList();

            // Each control is cleared before its new list is assigned, so its old buttons are
            // dropped before the reshuffled ones are generated.
            ItemsControlCharactersFirstRow.ItemsSource = null;
            ItemsControlCharactersSecondRow.ItemsSource = null;
            ItemsControlCharactersThirdRow.ItemsSource = null;
            ItemsControlSpecialCharacters.ItemsSource = null;
            ItemsControlNumericGrid.ItemsSource = null;

            ItemsControlCharactersFirstRow.ItemsSource = CharactersFirstRow;
            ItemsControlCharactersSecondRow.ItemsSource = CharactersSecondRow;
            ItemsControlCharactersThirdRow.ItemsSource = CharactersThirdRow;
            ItemsControlSpecialCharacters.ItemsSource = SpecialCharacters;
            ItemsControlNumericGrid.ItemsSource = Numerics;
        }
    }
}
