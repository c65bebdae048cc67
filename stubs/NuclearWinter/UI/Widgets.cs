// Small replacement stand-in for the NuclearWinter framework, written for this project.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
	public abstract class Widget
	{
		public Screen Screen { get; }
		public AnchoredRect AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
		public Box Padding;
		public Rectangle LayoutRect { get; protected set; }
		public virtual int ContentWidth => Padding.Horizontal;
		public virtual int ContentHeight => Padding.Vertical;
		public virtual bool CanFocus => false;
		public bool IsHovered => Screen.HoveredWidget == this;
		public bool IsFocused => Screen.FocusedWidget == this;
		public bool IsPressed => Screen.PressedWidget == this && IsHovered;
		protected Style Style => Screen.Style;
		protected Rectangle InnerRect => Padding.Shrink(LayoutRect);

		protected Widget(Screen _screen)
		{
			Screen = _screen;
		}

		public virtual void Layout(Rectangle _rect) => LayoutRect = AnchoredRect.Apply(_rect);
		public virtual Widget HitTest(Point _point) => LayoutRect.Contains(_point) ? this : null;
		public virtual void CollectFocusable(List<Widget> _lWidgets)
		{
			if (CanFocus)
				_lWidgets.Add(this);
		}
		public virtual void Update(float _fElapsedTime)
		{
		}
		public virtual void Draw()
		{
		}
		public virtual void OnClick()
		{
		}
		public virtual void OnFocus()
		{
		}
		public virtual void OnBlur()
		{
		}
		public virtual void OnTextEntered(char _char)
		{
		}
		public virtual void OnKeyPress(Keys _key)
		{
			if (_key == Keys.Enter)
				OnClick();
		}
	}

	#region Containers
	public class Group : Widget
	{
		protected List<Widget> mlChildren = new List<Widget>();
		public IReadOnlyList<Widget> Children => mlChildren;

		public Group(Screen _screen) : base(_screen)
		{
		}

		public void AddChild(Widget _widget) => mlChildren.Add(_widget);
		public virtual void Clear() => mlChildren.Clear();

		public override void Layout(Rectangle _rect)
		{
			base.Layout(_rect);
			foreach (Widget child in mlChildren)
				child.Layout(InnerRect);
		}

		public override Widget HitTest(Point _point)
		{
			for (int i = mlChildren.Count - 1; i >= 0; i--)
			{
				Widget hit = mlChildren[i].HitTest(_point);
				if (hit != null)
					return hit;
			}
			return null;
		}

		public override void CollectFocusable(List<Widget> _lWidgets)
		{
			foreach (Widget child in mlChildren)
				child.CollectFocusable(_lWidgets);
		}
		public override void Update(float _fElapsedTime)
		{
			foreach (Widget child in mlChildren.ToArray())
				child.Update(_fElapsedTime);
		}
		public override void Draw()
		{
			foreach (Widget child in mlChildren)
				child.Draw();
		}
	}

	public class Panel : Group
	{
		public Texture2D Texture;
		public int CornerSize;

		public Panel(Screen _screen, Texture2D _texture, int _iCornerSize) : base(_screen)
		{
			Texture = _texture;
			CornerSize = _iCornerSize;
		}

		public override void Draw()
		{
			Screen.DrawBox(LayoutRect, CornerSize, Texture);
			base.Draw();
		}
	}

	// Lines children up; expanding ones share the room the others' content sizes leave
	public class BoxGroup : Group
	{
		Orientation mOrientation;
		int miSpacing;
		Anchor mAnchor;
		HashSet<Widget> mExpanding = new HashSet<Widget>();

		public BoxGroup(Screen _screen, Orientation _orientation, int _iSpacing, Anchor _anchor) : base(_screen)
		{
			mOrientation = _orientation;
			miSpacing = _iSpacing;
			mAnchor = _anchor;
		}

		public void AddChild(Widget _widget, bool _bExpand)
		{
			AddChild(_widget);
			if (_bExpand)
				mExpanding.Add(_widget);
		}

		public override void Clear()
		{
			base.Clear();
			mExpanding.Clear();
		}

		public override void Layout(Rectangle _rect)
		{
			LayoutRect = AnchoredRect.Apply(_rect);
			Rectangle inner = InnerRect;
			bool bHorizontal = mOrientation == Orientation.Horizontal;
			Func<Widget, int> getSize = _child => bHorizontal ? _child.ContentWidth : _child.ContentHeight;
			int iFree = (bHorizontal ? inner.Width : inner.Height) - miSpacing * Math.Max(0, mlChildren.Count - 1);
			foreach (Widget child in mlChildren)
				if (!mExpanding.Contains(child))
					iFree -= getSize(child);
			int iPos = (bHorizontal ? inner.X : inner.Y) + (mExpanding.Count > 0 || mAnchor == Anchor.Start ? 0 : mAnchor == Anchor.Center ? iFree / 2 : iFree);
			int iExpandLeft = mExpanding.Count;
			foreach (Widget child in mlChildren)
			{
				int iSize = mExpanding.Contains(child) ? Math.Max(0, iFree / iExpandLeft--) : getSize(child);
				if (mExpanding.Contains(child))
					iFree -= iSize;
				child.Layout(bHorizontal ? new Rectangle(iPos, inner.Y, iSize, inner.Height) : new Rectangle(inner.X, iPos, inner.Width, iSize));
				iPos += iSize + miSpacing;
			}
		}
	}
	#endregion

	#region Widgets
	public class Image : Widget
	{
		public Texture2D Texture;
		public bool Stretch;
		public override int ContentWidth => Texture.Width + Padding.Horizontal;
		public override int ContentHeight => Texture.Height + Padding.Vertical;

		public Image(Screen _screen, Texture2D _texture, bool _bStretch) : base(_screen)
		{
			Texture = _texture;
			Stretch = _bStretch;
		}

		public override void Draw()
		{
			if (Stretch)
				Screen.SpriteBatch.Draw(Texture, InnerRect, Color.White);
			else
				Screen.DrawCentered(Texture, InnerRect.Center);
		}
	}

	public class Label : Widget
	{
		public string Text;
		public Anchor Anchor;
		public Color Color;
		public UIFont Font;
		public bool Underline;
		public Action<Label> ClickHandler;
		public override int ContentWidth => Font.Measure(Text) + Padding.Horizontal;
		public override int ContentHeight => Font.LineHeight + Padding.Vertical;

		public Label(Screen _screen, string _strText, Anchor _anchor, Color _color) : base(_screen)
		{
			Text = _strText;
			Anchor = _anchor;
			Color = _color;
			Font = Style.MediumFont;
			Padding = Style.LabelPadding;
		}

		public Label(Screen _screen, string _strText, Anchor _anchor) : this(_screen, _strText, _anchor, _screen.Style.DefaultTextColor)
		{
		}

		public override void OnClick() => ClickHandler?.Invoke(this);

		public override void Draw()
		{
			Rectangle inner = InnerRect;
			int iWidth = Font.Measure(Text);
			int iX = Anchor == Anchor.Start ? inner.X : Anchor == Anchor.Center ? inner.Center.X - iWidth / 2 : inner.Right - iWidth;
			Screen.DrawText(Font, Text, iX, inner.Center.Y, Color);
			if (Underline)
				Screen.Fill(new Rectangle(iX, inner.Center.Y + Font.LineHeight / 2, iWidth, 1), Color);
		}
	}

	public class Button : Widget
	{
		public string Text;
		public Action<Button> ClickHandler;
		public override bool CanFocus => true;
		public override int ContentWidth => Style.MediumFont.Measure(Text) + Padding.Horizontal;
		public override int ContentHeight => Style.DefaultButtonHeight;

		public Button(Screen _screen, string _strText, Action<Button> _clickHandler) : base(_screen)
		{
			Text = _strText;
			ClickHandler = _clickHandler;
			int iSide = Style.ButtonHorizontalPadding + Style.ButtonCornerSize;
			Padding = new Box(Style.ButtonVerticalPadding) { Left = iSide, Right = iSide };
		}

		public override void OnClick() => ClickHandler?.Invoke(this);

		public override void Draw()
		{
			Screen.DrawBox(LayoutRect, Style.ButtonCornerSize, IsPressed ? Style.ButtonDownFrame : Style.ButtonFrame,
				IsPressed ? Style.ButtonDownOverlay : IsHovered ? Style.ButtonHoverOverlay : null, IsFocused ? Style.ButtonFocusOverlay : null);
			Screen.DrawText(Style.MediumFont, Text, LayoutRect.Center.X - Style.MediumFont.Measure(Text) / 2, LayoutRect.Center.Y, Style.DefaultTextColor);
		}
	}

	public class CheckBox : Widget
	{
		public string Text;
		public CheckBoxState CheckState;
		public Action<CheckBox, CheckBoxState> ChangeHandler;
		public override bool CanFocus => true;
		public override int ContentWidth => Style.CheckBoxSize + Style.CheckBoxLabelSpacing + Style.MediumFont.Measure(Text) + Padding.Horizontal;
		public override int ContentHeight => Math.Max(Style.CheckBoxSize, Style.MediumFont.LineHeight) + Padding.Vertical;

		public CheckBox(Screen _screen, string _strText, Action<CheckBox, CheckBoxState> _changeHandler) : base(_screen)
		{
			Text = _strText;
			ChangeHandler = _changeHandler;
			Padding = Style.CheckBoxPadding;
		}

		public override void OnClick()
		{
			CheckState = CheckState == CheckBoxState.Checked ? CheckBoxState.Unchecked : CheckBoxState.Checked;
			ChangeHandler?.Invoke(this, CheckState);
		}

		public override void Draw()
		{
			Rectangle inner = InnerRect;
			Rectangle box = new Rectangle(inner.X, inner.Center.Y - Style.CheckBoxSize / 2, Style.CheckBoxSize, Style.CheckBoxSize);
			Screen.DrawBox(box, Style.CheckBoxFrameCornerSize, Style.CheckBoxFrame, IsHovered || IsFocused ? Style.CheckBoxFrameHover : null);
			Screen.DrawCentered(CheckState == CheckBoxState.Checked ? Style.CheckBoxChecked : Style.CheckBoxUnchecked, box.Center);
			Screen.DrawText(Style.MediumFont, Text, box.Right + Style.CheckBoxLabelSpacing, inner.Center.Y, Style.DefaultTextColor);
		}
	}

	public class SpinningWheel : Widget
	{
		public Texture2D Texture;
		float mfAngle;
		public override int ContentWidth => Texture.Width;
		public override int ContentHeight => Texture.Height;

		public SpinningWheel(Screen _screen, Texture2D _texture) : base(_screen)
		{
			Texture = _texture;
		}

		public override void Update(float _fElapsedTime) => mfAngle = (mfAngle + _fElapsedTime * MathHelper.TwoPi) % MathHelper.TwoPi;

		public override void Draw()
		{
			Screen.DrawCentered(Texture, LayoutRect.Center, mfAngle);
		}
	}
	#endregion

	public class EditBox : Widget
	{
		#region Members
		string mstrText = "";
		int miCaret;
		int miSelectionAnchor = -1;

		public Color TextColor;
		public string PlaceholderText = "";
		public char PasswordChar;
		public Func<char, bool> TextEnteredHandler;
		public Action<EditBox> FocusHandler, BlurHandler, ValidateHandler;

		public override bool CanFocus => true;
		public override int ContentHeight => Style.MediumFont.LineHeight + Padding.Vertical;
		public int SelectionStart => miSelectionAnchor < 0 ? miCaret : Math.Min(miSelectionAnchor, miCaret);
		public int SelectionEnd => miSelectionAnchor < 0 ? miCaret : Math.Max(miSelectionAnchor, miCaret);

		public string Text
		{
			get => mstrText;
			set
			{
				mstrText = value ?? "";
				miCaret = mstrText.Length;
				miSelectionAnchor = -1;
			}
		}
		#endregion

		public EditBox(Screen _screen, string _strText, Func<char, bool> _textEnteredHandler) : base(_screen)
		{
			Text = _strText;
			TextEnteredHandler = _textEnteredHandler;
			TextColor = Style.EditBoxTextColor;
			Padding = Style.EditBoxPadding;
		}

		#region Editing
		public static void SelectAll(EditBox _editBox)
		{
			_editBox.miSelectionAnchor = 0;
			_editBox.miCaret = _editBox.mstrText.Length;
		}

		public void ClearSelection() => miSelectionAnchor = -1;

		void DeleteSelection()
		{
			mstrText = mstrText.Remove(SelectionStart, SelectionEnd - SelectionStart);
			miCaret = SelectionStart;
			miSelectionAnchor = -1;
		}

		public override void OnFocus() => FocusHandler?.Invoke(this);
		public override void OnBlur() => BlurHandler?.Invoke(this);

		public override void OnTextEntered(char _char)
		{
			if (TextEnteredHandler != null && !TextEnteredHandler(_char))
				return;
			DeleteSelection();
			mstrText = mstrText.Insert(miCaret++, _char.ToString());
		}

		public override void OnKeyPress(Keys _key)
		{
			bool bSelection = SelectionStart != SelectionEnd;
			switch (_key)
			{
				case Keys.Back:
					if (!bSelection && miCaret > 0)
						miSelectionAnchor = miCaret - 1;
					DeleteSelection();
					break;
				case Keys.Delete:
					if (!bSelection && miCaret < mstrText.Length)
						miSelectionAnchor = miCaret + 1;
					DeleteSelection();
					break;
				case Keys.Left:
					miCaret = bSelection ? SelectionStart : Math.Max(0, miCaret - 1);
					break;
				case Keys.Right:
					miCaret = bSelection ? SelectionEnd : Math.Min(mstrText.Length, miCaret + 1);
					break;
				case Keys.Home:
					miCaret = 0;
					break;
				case Keys.End:
					miCaret = mstrText.Length;
					break;
				case Keys.Enter:
					ValidateHandler?.Invoke(this);
					return;
				default:
					return;
			}
			miSelectionAnchor = -1;
		}
		#endregion

		public override void Draw()
		{
			Screen.DrawBox(LayoutRect, Style.EditBoxCornerSize, Style.EditBoxFrame, IsHovered ? Style.EditBoxHoverOverlay : null);
			Rectangle inner = InnerRect;
			UIFont font = Style.MediumFont;
			if (mstrText.Length == 0)
				Screen.DrawText(font, PlaceholderText, inner.X, inner.Center.Y, TextColor * 0.5f);
			string strShown = PasswordChar != '\0' ? new string(PasswordChar, mstrText.Length) : mstrText;
			// Text too wide for the box shows its end
			int iFirst = 0;
			while (iFirst < strShown.Length && font.Measure(strShown.Substring(iFirst)) > inner.Width)
				iFirst++;
			Func<int, int> getX = _iIndex => inner.X + font.Measure(strShown.Substring(iFirst, Math.Max(_iIndex, iFirst) - iFirst));
			int iTop = inner.Center.Y - font.LineHeight / 2;
			Screen.Fill(new Rectangle(getX(SelectionStart), iTop, getX(SelectionEnd) - getX(SelectionStart), font.LineHeight), new Color(80, 140, 230) * 0.5f);
			Screen.DrawText(font, strShown.Substring(iFirst), inner.X, inner.Center.Y, TextColor);
			if (IsFocused)
				Screen.Fill(new Rectangle(getX(miCaret), iTop, 2, font.LineHeight), TextColor);
		}
	}

	// Modal: while it is open, the screen sends input only to it
	public class MessagePopup : Panel
	{
		string mstrTitle = "", mstrMessage = "";
		BoxGroup mButtonGroup;

		public Widget FocusAfterClose;
		public bool IsOpen => Screen.Popup == this;
		public IReadOnlyList<Widget> Buttons => mButtonGroup.Children;

		public MessagePopup(Screen _screen) : base(_screen, _screen.Style.PopupFrame, _screen.Style.PopupFrameCornerSize)
		{
			Padding = new Box(CornerSize);
			mButtonGroup = new BoxGroup(_screen, Orientation.Horizontal, 10, Anchor.End);
			mButtonGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Style.DefaultButtonHeight);
			AddChild(mButtonGroup);
		}

		#region Setup, open and close
		// A button closes the popup, then answers true for confirm, false for cancel
		public void Setup(string _strTitle, string _strMessage, string _strConfirmLabel, string _strCancelLabel, Action<bool> _callback)
		{
			mstrTitle = _strTitle;
			mstrMessage = _strMessage;
			mButtonGroup.Clear();
			foreach (bool bValue in new[] { true, false })
			{
				string strLabel = bValue ? _strConfirmLabel : _strCancelLabel;
				if (strLabel != null)
					mButtonGroup.AddChild(new Button(Screen, strLabel, _button => { Close(); _callback?.Invoke(bValue); }));
			}
		}

		public void Setup(string _strTitle, string _strMessage, string _strCloseLabel) => Setup(_strTitle, _strMessage, _strCloseLabel, null, null);

		// The bool is taken for the callers' signature only
		public void Setup(string _strTitle, string _strMessage, string _strCloseLabel, bool _bUnused, Action _callback) => Setup(_strTitle, _strMessage, _strCloseLabel, null, _b => _callback?.Invoke());

		public void Open(int _iWidth, int _iHeight)
		{
			AnchoredRect = AnchoredRect.CreateCentered(_iWidth, _iHeight);
			if (!IsOpen)
				FocusAfterClose = Screen.FocusedWidget;
			Screen.Popup = this;
			Screen.Focus(Buttons[0]);
		}

		public void Close()
		{
			if (!IsOpen)
				return;
			Screen.Popup = null;
			Screen.Focus(FocusAfterClose);
		}
		#endregion

		// Title, then the message wrapped at spaces
		public override void Draw()
		{
			base.Draw();
			Rectangle inner = InnerRect;
			UIFont font = Style.MediumFont;
			Screen.DrawText(Style.LargeFont, mstrTitle, inner.X, inner.Y + Style.LargeFont.LineHeight / 2, Style.DefaultTextColor);
			int iY = inner.Y + Style.LargeFont.LineHeight + 10 + font.LineHeight / 2;
			string strText = null;
			foreach (string strWord in mstrMessage.Split(' '))
				strText = strText == null ? strWord : strText + (font.Measure(strText + " " + strWord) > inner.Width ? "\n" : " ") + strWord;
			Screen.DrawText(font, strText, inner.X, iY, Style.DefaultTextColor);
		}
	}
}
