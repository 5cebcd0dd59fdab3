using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Diceware;

namespace Evvefen.Strip.Windows
{
	/// <summary>
	/// Interaction logic for RecoveryCaptureWindow.xaml
	/// </summary>
	public partial class RecoveryCaptureWindow : Window
	{

		public RecoveryCaptureWindow()
		{
			InitializeComponent();

			var autoCompleteBoxes = new AutoCompleteBox[] { Word1, Word2, Word3, Word4, Word5, Word6, Word7, Word8, Word9, Word10, Word11, Word12, Word13, Word14, Word15, Word16, Word17, Word18, Word19, Word20 };
			foreach (var autoCompleteBox in autoCompleteBoxes)
			{
				autoCompleteBox.ItemsSource = DicewareData.WORDS;
				autoCompleteBox.ItemFilter = dicewareWordFilter; //only diceware words can be selected from the autocomplete dropdown
				autoCompleteBox.PreviewTextInput += LimitInputToDicewareWords; //only diceware words can be typed into the widget
				DataObject.AddPastingHandler(autoCompleteBox, ValidatePasteValue); //only diceware words can be pasted into the widget

				//the group the element belongs to needs to be highlighted while an element has focus
				autoCompleteBox.GotFocus += (sender, args) =>
				{
					// GotFocus is routed, so focus landing on the inner text box also updates the
					// highlight.
					SetActiveBorderGroup((AutoCompleteBox)sender);
				};

				//the value for each element needs to be validated
				autoCompleteBox.LostFocus += (s, a) =>
				{
					SetValidationState((AutoCompleteBox)s);
				};
			}

			//focus automatically moves to the next element after a word is selected from the dropdown
			Word1.DropDownClosed += (sender, args) => { this.Focus(Word1, Word2); };
			Word2.DropDownClosed += (sender, args) => { this.Focus(Word2, Word3); };
			Word3.DropDownClosed += (sender, args) => { this.Focus(Word3, Word4); };
			Word4.DropDownClosed += (sender, args) => { this.Focus(Word4, Word5); };
			Word5.DropDownClosed += (sender, args) => { this.Focus(Word5, Word6); };
			Word6.DropDownClosed += (sender, args) => { this.Focus(Word6, Word7); };
			Word7.DropDownClosed += (sender, args) => { this.Focus(Word7, Word8); };
			Word8.DropDownClosed += (sender, args) => { this.Focus(Word8, Word9); };
			Word9.DropDownClosed += (sender, args) => { this.Focus(Word9, Word10); };
			Word10.DropDownClosed += (sender, args) => { this.Focus(Word10, Word11); };
			Word11.DropDownClosed += (sender, args) => { this.Focus(Word11, Word12); };
			Word12.DropDownClosed += (sender, args) => { this.Focus(Word12, Word13); };
			Word13.DropDownClosed += (sender, args) => { this.Focus(Word13, Word14); };
			Word14.DropDownClosed += (sender, args) => { this.Focus(Word14, Word15); };
			Word15.DropDownClosed += (sender, args) => { this.Focus(Word15, Word16); };
			Word16.DropDownClosed += (sender, args) => { this.Focus(Word16, Word17); };
			Word17.DropDownClosed += (sender, args) => { this.Focus(Word17, Word18); };
			Word18.DropDownClosed += (sender, args) => { this.Focus(Word18, Word19); };
			Word19.DropDownClosed += (sender, args) => { this.Focus(Word19, Word20); };
			// The last box wraps round to the first.
			Word20.DropDownClosed += (sender, args) => { this.Focus(Word20, Word1); };

		}

		/// <summary>
		/// Prevents users from pasting invalid diceware words into the AutoCompleteBox
		/// </summary>
		private void ValidatePasteValue(object sender, DataObjectPastingEventArgs e)
		{
			var valid = false;
			// Data with no Unicode text is left to the normal paste handling and is never
			// cancelled here.
			if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) //only focus on text that can be pasted
			{
				return;
			}
			// The pasted text alone is tested, as a case-insensitive prefix of some list word, so
			// a fragment passes here and the full-word check is left to SetValidationState.
			if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is String text && !String.IsNullOrEmpty(text))
			{
				//check the pasted value is a valid diceware word
				if (DicewareData.WORDS.Any(x => x.StartsWith(text, true, CultureInfo.CurrentCulture)))
				{
					valid = true;
				}
			}
			if (!valid)
			{
				//if the pasted value is NOT a valid diceware word, the paste command is cancelled
				e.CancelCommand();
			}
		}

		/// <summary>
		/// Prevents the user from typing words that can't be matched by entering a partial
		/// diceware word and then typing another character that couldn't possibly be the correct word.
		/// </summary>
		private void LimitInputToDicewareWords(object sender, TextCompositionEventArgs e)
		{
			// The existing text, with the new characters in place of the selection at the caret, must
			// be a case-insensitive prefix of some list word; a character that leads nowhere is
			// swallowed without notice.
			if (sender is AutoCompleteBox box)
			{
				var textBox = VisualTree.FindChildOfTypeByName<TextBox>(box, "Text");
				var newText = textBox != null
					? textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text)
					: box.Text + e.Text;
				//check if the current input is the beginning of any diceware word
				if (!DicewareData.WORDS.Any(x => x.StartsWith(newText, true, CultureInfo.CurrentCulture)))
				{
					//if not, the new character cannot matter, so we don't let the user know that it was typed
					e.Handled = true;
				}
				else
				{
					//if yes, behave normally
					OnPreviewTextInput(e);
				}
			}
		}

		/// <summary>
		/// A filter that restricts Autocompletions to only the beginnings of diceware words.
		/// </summary>
		private bool dicewareWordFilter(string term, object source)
		{
			// The dropdown match is case-sensitive, so "Ab" lists only words that start with "Ab",
			// while the typing and paste checks ignore case.
			return ((String)source).StartsWith(term);
		}

		/// <summary>
		/// After the user selects a value from the DropDown list, Focus moves to the next element.
		/// If the user navigated away without selecting a value, do nothing.
		/// </summary>
		/// <param name="current">The previous selected AutoCompleteBox</param>
		/// <param name="next">The next AutoCompleteBox</param>
		private void Focus(AutoCompleteBox current, AutoCompleteBox next)
		{
			// DropDownClosed also fires when the list is dismissed; empty text is taken as nothing
			// chosen, so focus stays where it is.
			if (!String.IsNullOrEmpty(current.Text)) //if the text box is empty, do nothing
			{
				var autoCompleteText = VisualTree.FindChildOfTypeByName<TextBox>(next, "Text");
				autoCompleteText.Focus();
				SetActiveBorderGroup(next);
			}
		}

		/// <summary>
		/// Updates the currently focused Border group
		/// </summary>
		/// <param name="current">The element that currently has focus</param>
		private void SetActiveBorderGroup(AutoCompleteBox current)
		{
			var borderGroups = new Border[] { BorderGroup1, BorderGroup2, BorderGroup3, BorderGroup4 };
			var wordGroups = new StackPanel[] { WordGroup1, WordGroup2, WordGroup3, WordGroup4 };

			// Per the XAML, each box sits directly in its WordGroup StackPanel inside its
			// BorderGroup Border. An extra Border or StackPanel placed between them would be found
			// instead, and no group would be highlighted.
			var currentBorder = FindParent<Border>(current);
			var currentWordGroup = FindParent<StackPanel>(current);

			BrushConverter bc = new BrushConverter();
			foreach (var b in borderGroups)
			{
				//If this border is the active one, turn it blue, else make sure it's white
				var color = b.Equals(currentBorder) ? "#146A94" : "#ffffff";
				(b.BorderBrush) = bc.ConvertFromString(color) as SolidColorBrush;
			}

			foreach (var b in wordGroups)
			{
				//If this group is the active one, give it a light blue background, else make sure it's white
				var color = b.Equals(currentWordGroup) ? "#e3eef0" : "#ffffff";
				(b.Background) = bc.ConvertFromString(color) as SolidColorBrush;
			}
		}

		/// <summary>
		/// Validates the value of every AutoCompleteBox in the window.
		/// </summary>
		private void RecoverButton_Click(object sender, RoutedEventArgs e)
		{
			// Walks the whole visual tree, so every box in the window is reached regardless of
			// group; this only recolors and stops on nothing.
			var autoCompleteBoxes = FindVisualChildren<AutoCompleteBox>(this);
			foreach (var box in autoCompleteBoxes)
			{
				SetValidationState(box);
			}
		}

		/// <summary>
		/// Once focus has been removed from the element, check that a valid
		/// value has been entered. If yes, that element turns blue. If no, it turns red.
		/// </summary>
		private void SetValidationState(AutoCompleteBox box)
		{
			BrushConverter bc = new BrushConverter();
			// Only an exact, case-sensitive list word turns blue; a prefix that typing or paste
			// allowed, such as a half-typed word, turns red.
			var color = DicewareData.WORDS.Contains(box.Text) ? "#146A94" : "#ff0000";
			((Control)box).BorderBrush = bc.ConvertFromString(color) as SolidColorBrush;
		}

		/// <summary>
		/// Function to locate the parent of a given UI element (which type is also specified)
		/// </summary>
		public static T FindParent<T>(DependencyObject child) where T : DependencyObject
		{
			//get parent item
			DependencyObject parentObject = VisualTreeHelper.GetParent(child);

			//we've reached the end of the tree
			if (parentObject == null) return null;

			//check if the parent matches the type we're looking for
			if (parentObject is T parent)
				return parent;
			else
				//use recursion to proceed with next level
				return FindParent<T>(parentObject);
		}

		/// <summary>This code is from https://docs.microsoft.com/en-us/dotnet/framework/wpf/advanced/enumerate-visual-children</summary>
		public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
		{
			// A null root yields an empty sequence.
			if (depObj != null)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
					if (child != null && child is T)
					{
						yield return (T)child;
					}

					// Depth-first: each match is returned before the matches nested inside it.
					foreach (T childOfChild in FindVisualChildren<T>(child))
					{
						yield return childOfChild;
					}
				}
			}
		}
	}
}
