// Small replacement stand-in for the NuclearWinter framework, written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SDL2;

namespace NuclearWinter.UI
{
	public enum Anchor { Start, Center, End }
	public enum Orientation { Horizontal, Vertical }
	public enum CheckBoxState { Unchecked, Checked }

	#region Style and layout types
	public class Style
	{
		public UIFont SmallFont, MediumFont, LargeFont, ExtraLargeFont;
		public Color DefaultTextColor, DefaultLinkColor, EditBoxTextColor;
		public int DefaultButtonHeight, PanelCornerSize, ButtonCornerSize, ButtonVerticalPadding, ButtonHorizontalPadding;
		public int EditBoxCornerSize, PopupFrameCornerSize, CheckBoxSize, CheckBoxFrameCornerSize, CheckBoxLabelSpacing;
		public Box LabelPadding, EditBoxPadding, CheckBoxPadding;
		public Texture2D Panel, ButtonFrame, ButtonDownFrame, ButtonHoverOverlay, ButtonFocusOverlay, ButtonDownOverlay;
		public Texture2D EditBoxFrame, EditBoxHoverOverlay, PopupFrame, CheckBoxFrame, CheckBoxFrameHover, CheckBoxChecked, CheckBoxUnchecked;
	}

	public class UIFont
	{
		public readonly SpriteFont SpriteFont;
		public readonly int LineHeight, YOffset;

		public UIFont(SpriteFont _font, int _iLineHeight, int _iYOffset)
		{
			SpriteFont = _font;
			LineHeight = _iLineHeight;
			YOffset = _iYOffset;
		}

		public int Measure(string _strText) => (int)Math.Ceiling(SpriteFont.MeasureString(_strText).X);
	}

	public struct Box
	{
		public int Top, Right, Bottom, Left;

		public Box(int _iAll)
		{
			Top = Right = Bottom = Left = _iAll;
		}

		public int Horizontal => Left + Right;
		public int Vertical => Top + Bottom;
		public Rectangle Shrink(Rectangle _rect) => new Rectangle(_rect.X + Left, _rect.Y + Top, _rect.Width - Horizontal, _rect.Height - Vertical);
	}

	// Distances from the parent's edges and sizes; null = free; a size alone centers
	public class AnchoredRect
	{
		public int? Left, Top, Right, Bottom, Width, Height;

		public static AnchoredRect CreateFull(int _iLeft, int _iTop, int _iRight, int _iBottom) => new AnchoredRect { Left = _iLeft, Top = _iTop, Right = _iRight, Bottom = _iBottom };
		public static AnchoredRect CreateTopAnchored(int _iLeft, int _iTop, int _iRight, int _iHeight) => new AnchoredRect { Left = _iLeft, Top = _iTop, Right = _iRight, Height = _iHeight };
		public static AnchoredRect CreateBottomAnchored(int _iLeft, int _iBottom, int _iRight, int _iHeight) => new AnchoredRect { Left = _iLeft, Bottom = _iBottom, Right = _iRight, Height = _iHeight };
		public static AnchoredRect CreateTopLeftAnchored(int _iLeft, int _iTop, int _iWidth, int _iHeight) => new AnchoredRect { Left = _iLeft, Top = _iTop, Width = _iWidth, Height = _iHeight };
		public static AnchoredRect CreateCentered(int _iWidth, int _iHeight) => new AnchoredRect { Width = _iWidth, Height = _iHeight };

		static void Resolve(int _iStart, int _iSize, int? _iLow, int? _iHigh, int? _iLength, out int _iPos, out int _iOutSize)
		{
			_iOutSize = _iLength ?? _iSize - (_iLow ?? 0) - (_iHigh ?? 0);
			_iPos = _iStart + (_iLow ?? (_iHigh.HasValue ? _iSize - _iHigh.Value - _iOutSize : (_iSize - _iOutSize) / 2));
		}

		public Rectangle Apply(Rectangle _parent)
		{
			Rectangle rect;
			Resolve(_parent.X, _parent.Width, Left, Right, Width, out rect.X, out rect.Width);
			Resolve(_parent.Y, _parent.Height, Top, Bottom, Height, out rect.Y, out rect.Height);
			return rect;
		}
	}
	#endregion

	public class Screen
	{
		public NuclearGame Game { get; }
		public Style Style { get; }
		public Group Root { get; }
		public MessagePopup Popup { get; internal set; }
		public Widget FocusedWidget { get; private set; }
		public Widget HoveredWidget { get; private set; }
		public Widget PressedWidget { get; private set; }
		public SpriteBatch SpriteBatch => Game.SpriteBatch;
		Widget Top => (Widget)Popup ?? Root;
		Texture2D mWhiteTexture;

		public Screen(NuclearGame _game, Style _style)
		{
			Game = _game;
			Style = _style;
			Root = new Group(this);
			mWhiteTexture = new Texture2D(_game.GraphicsDevice, 1, 1);
			mWhiteTexture.SetData(new[] { Color.White });
		}

		#region Focus, layout and input (the real polling and tests use these)
		public void Focus(Widget _widget)
		{
			// While a popup is open, focus outside it is given when it closes
			if (Popup != null && !Popup.Buttons.Contains(_widget))
				Popup.FocusAfterClose = _widget;
			else if (_widget != FocusedWidget)
			{
				Widget oldFocus = FocusedWidget;
				FocusedWidget = _widget;
				oldFocus?.OnBlur();
				_widget?.OnFocus();
			}
		}

		public void Layout()
		{
			Root.Layout(Game.GraphicsDevice.Viewport.Bounds);
			Popup?.Layout(Game.GraphicsDevice.Viewport.Bounds);
		}

		Widget Pick(Point _point)
		{
			Layout();
			return Top.HitTest(_point);
		}

		public void OnMouseMove(Point _point) => HoveredWidget = Pick(_point);

		public void OnMouseDown(Point _point)
		{
			PressedWidget = HoveredWidget = Pick(_point);
			if (PressedWidget != null && PressedWidget.CanFocus)
				Focus(PressedWidget);
		}

		public void OnMouseUp(Point _point)
		{
			Widget pressed = PressedWidget;
			PressedWidget = null;
			if (pressed != null && Pick(_point) == pressed)
				pressed.OnClick();
		}

		public void OnTextEntered(char _char) => FocusedWidget?.OnTextEntered(_char);

		public void OnKeyPress(Keys _key)
		{
			if (_key != Keys.Tab)
			{
				FocusedWidget?.OnKeyPress(_key);
				return;
			}
			List<Widget> lWidgets = new List<Widget>();
			Top.CollectFocusable(lWidgets);
			if (lWidgets.Count > 0)
				Focus(lWidgets[(lWidgets.IndexOf(FocusedWidget) + 1) % lWidgets.Count]);
		}
		#endregion

		#region Update and draw
		public void Update(float _fElapsedTime)
		{
			Root.Update(_fElapsedTime);
			Popup?.Update(_fElapsedTime);
		}

		public void Draw()
		{
			Layout();
			SpriteBatch.Begin();
			Root.Draw();
			if (Popup != null)
			{
				Fill(Game.GraphicsDevice.Viewport.Bounds, Color.Black * 0.5f);
				Popup.Draw();
			}
			SpriteBatch.End();
		}

		// 9-slice of each texture given (null: none): corners kept, edges and middle stretched
		public void DrawBox(Rectangle _rect, int _iCornerSize, params Texture2D[] _aTextures)
		{
			int c = Math.Min(_iCornerSize, Math.Min(_rect.Width, _rect.Height) / 2);
			int[] aiDstX = { _rect.Left, _rect.Left + c, _rect.Right - c, _rect.Right }, aiDstY = { _rect.Top, _rect.Top + c, _rect.Bottom - c, _rect.Bottom };
			foreach (Texture2D tex in _aTextures)
			{
				if (tex == null)
					continue;
				int[] aiSrcX = { 0, _iCornerSize, tex.Width - _iCornerSize, tex.Width }, aiSrcY = { 0, _iCornerSize, tex.Height - _iCornerSize, tex.Height };
				for (int i = 0; i < 9; i++)
				{
					int x = i % 3, y = i / 3;
					SpriteBatch.Draw(tex, new Rectangle(aiDstX[x], aiDstY[y], aiDstX[x + 1] - aiDstX[x], aiDstY[y + 1] - aiDstY[y]),
						new Rectangle(aiSrcX[x], aiSrcY[y], aiSrcX[x + 1] - aiSrcX[x], aiSrcY[y + 1] - aiSrcY[y]), Color.White);
				}
			}
		}

		public void Fill(Rectangle _rect, Color _color) => SpriteBatch.Draw(mWhiteTexture, _rect, _color);
		public void DrawCentered(Texture2D _tex, Point _center, float _fAngle = 0) => SpriteBatch.Draw(_tex, _center.ToVector2(), null, Color.White, _fAngle, new Vector2(_tex.Width, _tex.Height) / 2, 1, SpriteEffects.None, 0);

		// Text vertically centered on _iCenterY
		public void DrawText(UIFont _font, string _strText, int _iX, int _iCenterY, Color _color)
		{
			SpriteBatch.DrawString(_font.SpriteFont, _strText, new Vector2(_iX, _iCenterY - _font.LineHeight / 2 + _font.YOffset), _color);
		}
		#endregion
	}

	public class MenuManager<T> where T : NuclearGame
	{
		public T Game { get; }
		public ContentManager Content { get; }
		public Screen MenuScreen { get; }
		public MessagePopup MessagePopup { get; }

		Point mPreviousMouse;
		bool mbPreviousMouseDown;

		public MenuManager(T _game, Style _style, ContentManager _content)
		{
			Game = _game;
			Content = _content;
			MenuScreen = new Screen(_game, _style);
			MessagePopup = new MessagePopup(MenuScreen);
			// Backspace, Tab, Enter... come as KeyDown and also as control characters: keys are taken from KeyDown only
			Game.Window.TextInput += (_sender, _e) =>
			{
				if (!char.IsControl(_e.Character))
					MenuScreen.OnTextEntered(_e.Character);
			};
			Game.Window.KeyDown += (_sender, _e) => MenuScreen.OnKeyPress(_e.Key);
		}

		public virtual void Update(float _fElapsedTime)
		{
			// SDL's window mouse state: MonoGame's Mouse.GetState position lags behind under Xvfb
			int iX, iY;
			bool bDown = (SDL.SDL_GetMouseState(out iX, out iY) & SDL.SDL_BUTTON_LMASK) != 0;
			Point mouse = new Point(iX, iY);
			if (mouse != mPreviousMouse)
				MenuScreen.OnMouseMove(mouse);
			if (bDown != mbPreviousMouseDown)
			{
				if (bDown)
					MenuScreen.OnMouseDown(mouse);
				else
					MenuScreen.OnMouseUp(mouse);
			}
			mPreviousMouse = mouse;
			mbPreviousMouseDown = bDown;
			MenuScreen.Update(_fElapsedTime);
		}

		public virtual void Draw() => MenuScreen.Draw();
	}
}
