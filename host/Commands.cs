// The user's typed commands, one a line: they stand in for the mouse, the keyboard and the screen.
// A pending file or folder dialog takes the next line as the chosen path.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Video;
using Button = UnityEngine.UIElements.Button;

/// <summary>
/// Turns one typed line into an action on the UI Toolkit window or on a UGUI object found by name,
/// and returns text for the user; an empty string means the command ran and has nothing to report.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Returned after "Commands: " for any verb the switch below does not handle; in the click
    /// forms the row index or x fraction is the last word of the line.
    /// </summary>
    public const string Help = "click|double-click|right-click NAME [row index|x fraction], set NAME VALUE, press KEY, hold KEY SECONDS, drag NAME DX DY, show, wait SECONDS, quit";

    public static string Run(string line)
    {
        line = line.Trim();
        // While a dialog is pending, the whole trimmed line goes to it as the path, even an empty
        // line or one that reads like a command, and nothing is reported.
        if (FilePickerQuAn.IsOpen)
        {
            FilePickerQuAn.Answer(line);
            return "";
        }
        // The verb is the text before the first space and rest is everything after it, trimmed;
        // "set Volume 0.5" gives verb "set" and rest "Volume 0.5".
        string verb = line.Split(' ')[0];
        string rest = line.Substring(verb.Length).Trim();
        switch (verb)
        {
            // A blank line is ignored rather than answered with the help text.
            case "": return "";
            case "show": return Show();
            case "click": return Click(rest, 1, 0);
            case "double-click": return Click(rest, 2, 0);
            case "right-click": return Click(rest, 1, 1);
            case "set": return Set(rest);
            // Key names must match KeyCode member names with their exact case, such as "Space";
            // Enum.Parse throws on any other text, and the exception leaves Run. A press is the
            // same Hold call as hold, with zero seconds.
            case "press": UnityEngine.Input.Hold(Enum.Parse<KeyCode>(rest), 0); return "";
            // The key is the first word and the seconds the second word; a missing second word
            // throws IndexOutOfRangeException.
            case "hold": UnityEngine.Input.Hold(Enum.Parse<KeyCode>(rest.Split(' ')[0]), Number(rest.Split(' ')[1])); return "";
            // Drag reads the name from the first word only, so the name to drag cannot contain a
            // space.
            case "drag": return Drag(rest.Split(' '));
            default: return "Commands: " + Help;
        }
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse with a dot whatever the system locale is; text that is
    /// not a number throws FormatException.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // An element of the window by name, else a button by its text
    static VisualElement Element(string name)
    {
        // The search by element name comes first, and the first UI Toolkit Button whose text
        // equals the name is the fallback; the result is null when neither matches.
        VisualElement root = InitUIToolkit.Instance.root;
        return root.Q<VisualElement>(name) ?? root.Query<Button>().FirstOrDefault(b => b.text == name);
    }

    // A UGUI object shown on screen, by name
    static GameObject Object(string name)
        => Engine.objects.FirstOrDefault(g => g.name == name && Shown(g));

    /// <summary>
    /// Walks from the object up through every parent: the object counts as hidden if any of them is
    /// inactive or carries a disabled Canvas. The web server canvas, for example, stays active but
    /// has its Canvas disabled, so nothing under it is found by name.
    /// </summary>
    static bool Shown(GameObject gameObject)
    {
        for (Transform t = gameObject.transform; t != null; t = t.parent)
            if (!t.gameObject.activeSelf || t.gameObject.GetComponent<Canvas>() is Canvas c && !c.enabled) return false;
        return true;
    }

    /// <summary>
    /// times is the number of clicks sent (two for double-click), and button is 0 for the left
    /// button and 1 for the right.
    /// </summary>
    static string Click(string rest, int times, int button)
    {
        string name = rest, argument = null;
        // The last word is split off as the argument only when the whole text names nothing and
        // contains a space. "click Playlist 3" finds no "Playlist 3", so the name becomes
        // "Playlist" and the argument "3"; a button whose text is two words is still matched
        // whole.
        if (Element(rest) == null && Object(rest) == null && rest.Contains(' '))
        {
            name = rest.Substring(0, rest.LastIndexOf(' '));
            argument = rest.Substring(name.Length + 1);
        }
        VisualElement element = Element(name);
        if (element != null)
        {
            // A disabled element, or one inside a disabled parent, gets no events at all.
            if (!element.enabledInHierarchy) return name + " is disabled";
            if (element is ListView list)
            {
                // For a list the argument is a row index and is required; when no argument was
                // split off, int.Parse receives null and throws.
                int index = int.Parse(argument);
                // Only a left click changes the selection; a right click still sends its mouse
                // events to the row.
                if (button == 0) list.selectedIndex = index;
                // The events go to the index-th child of the list's ScrollView, which is the row
                // element itself. The argument is then cleared, so the row is hit at its
                // horizontal centre.
                element = list.Q<ScrollView>().Children().ElementAt(index);
                argument = null;
            }
            // Local position: x is the width times the fraction (0.5 by default) and y is half the
            // height. A width of 200 with argument "0.25" gives x = 50. The same point is used as
            // both the mouse and the local position.
            var position = new Vector2(element.resolvedStyle.width * (argument == null ? 0.5f : Number(argument)), element.resolvedStyle.height / 2);
            // Each repetition sends a down and an up event, and a left click also sends a
            // ClickEvent. A double-click therefore delivers two ClickEvents in immediate
            // succession, which the collection rows time against their own 0.35 s double-click
            // threshold.
            for (int i = 0; i < times; i++)
            {
                element.SendEvent(new MouseDownEvent { button = button, mousePosition = position, localMousePosition = position });
                element.SendEvent(new MouseUpEvent { button = button, mousePosition = position, localMousePosition = position });
                if (button == 0) element.SendEvent(new ClickEvent());
            }
            return "";
        }
        // The UGUI path uses the name as it stands and ignores any argument. The click is not
        // routed through pointer events: a Toggle is flipped directly and a Button's onClick is
        // invoked directly.
        GameObject gameObject = Object(name);
        for (int i = 0; i < times; i++)
        {
            // Only enabled components respond. A double-click on a Toggle flips it twice, which
            // leaves it in its starting state.
            if (gameObject?.GetComponent<Toggle>() is Toggle toggle && toggle.enabled) toggle.isOn = !toggle.isOn;
            else if (gameObject?.GetComponent<UnityEngine.UI.Button>() is UnityEngine.UI.Button b && b.enabled) b.onClick.Invoke();
            else return "Nothing to click: " + name;
        }
        // Every repetition found something to click, so there is nothing to report.
        return "";
    }

    static string Set(string rest)
    {
        // The name is the first word only, and the value is the rest of the line trimmed, spaces
        // included; "set UrlInput a b" sets "a b".
        string name = rest.Split(' ')[0];
        string value = rest.Substring(name.Length).Trim();
        // Only TextField and Slider are set through UI Toolkit; any other element, or no element
        // at all, falls through to the UGUI objects.
        switch (Element(name))
        {
            case TextField field: field.value = value; return "";
            case Slider slider: slider.value = Number(value); return "";
        }
        // The object found here must also pass the Shown check, so controls under an inactive
        // canvas cannot be set.
        GameObject gameObject = Object(name);
        if (gameObject?.GetComponent<TMP_InputField>() is TMP_InputField input)
        {
            input.text = value;
            // The end-edit event is raised by hand, so its listeners run as if the user had
            // finished typing.
            input.onEndEdit.Invoke(value);
        }
        else if (gameObject?.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = value == "on" || value == "true";
        else if (gameObject?.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
        {
            // An integer is taken as the option index, and any other text is looked up by option
            // caption; FindIndex yields -1 when no caption matches. RefreshShownValue then updates
            // the visible caption.
            dropdown.value = int.TryParse(value, out int index) ? index : dropdown.options.FindIndex(o => o.text == value);
            dropdown.RefreshShownValue();
        }
        else return "Nothing to set: " + name;
        return "";
    }

    /// <summary>
    /// args holds the name, dx and dy; fewer than three words throws IndexOutOfRangeException
    /// before any lookup.
    /// </summary>
    static string Drag(string[] args)
    {
        var delta = new Vector2(Number(args[1]), Number(args[2]));
        VisualElement element = Element(args[0]);
        if (element != null)
        {
            // The drag starts at the element's centre in local coordinates and ends at that point
            // plus the delta.
            var start = new Vector2(element.resolvedStyle.width / 2, element.resolvedStyle.height / 2);
            // After the down event, the move and the up go to whichever element now holds the
            // mouse capture, falling back to the element itself, so a control that captures the
            // mouse on press still receives the rest of the drag.
            element.SendEvent(new MouseDownEvent { mousePosition = start, localMousePosition = start });
            (VisualElement.mouseCapture ?? element).SendEvent(new MouseMoveEvent { mousePosition = start + delta, localMousePosition = start + delta });
            (VisualElement.mouseCapture ?? element).SendEvent(new MouseUpEvent { mousePosition = start + delta, localMousePosition = start + delta });
            return "";
        }
        // UGUI objects can be dragged only through an EventTrigger; an object without one is
        // reported the same way as one that was not found.
        EventTrigger trigger = Object(args[0])?.GetComponent<EventTrigger>();
        if (trigger == null) return "Nothing to drag: " + args[0];
        // Begin is sent at the transform's position, and the drag and end events at that position
        // plus the delta; a start of (100, 50) with delta (30, 0) ends at (130, 50). Every entry
        // registered for each event type is invoked, with a fresh PointerEventData whose position
        // is the only field set.
        Vector2 from = trigger.transform.position;
        foreach (var (type, position) in new[] { (EventTriggerType.BeginDrag, from), (EventTriggerType.Drag, from + delta), (EventTriggerType.EndDrag, from + delta) })
            foreach (EventTrigger.Entry entry in trigger.triggers.Where(e => e.eventID == type))
                entry.callback.Invoke(new PointerEventData { position = position });
        return "";
    }

    // The screen: the window's elements, the UGUI objects shown, the sound and the displays
    static string Show()
    {
        // The UI Toolkit tree is written first, then each shown UGUI canvas tree, then the audio
        // state, the videos and the displays, one line per item.
        var text = new StringBuilder();
        ShowElement(text, InitUIToolkit.Instance.root, 0);
        // Only parentless objects that carry a Canvas and pass Shown start a tree, so a hidden
        // canvas and everything under it are left out.
        foreach (GameObject root in Engine.objects.Where(g => g.transform.parent == null && g.GetComponent<Canvas>() != null && Shown(g)))
            ShowObject(text, root, 0);
        RuntimeManager.CoreSystem.getDriver(out int driver);
        RuntimeManager.CoreSystem.getDSPBufferSize(out uint buffer, out int buffers);
        // Reports the FMOD core system's output driver index and the DSP buffer length times the
        // buffer count.
        text.AppendLine($"FMOD: driver {driver}, DSP buffer {buffer} x {buffers}");
        // Position and length are divided by 1000, which gives seconds shown to one decimal place.
        // Each DSP on the channel adds its first parameter as a pitchshift value.
        foreach (FMOD.ChannelData c in RuntimeManager.Channels)
            text.AppendLine($"  channel {c.position / 1000:0.0}/{c.sound.length / 1000f:0.0}s volume {c.volume:0.##} speed {c.pitch:0.##}"
                + string.Concat(c.dsps.Select(d => $" pitchshift {d.parameters[0]:0.###}")) + (c.paused ? " paused" : "") + (c.mute ? " muted" : ""));
        // Inactive video players are listed too, with their URL and whether they are playing or
        // muted.
        foreach (VideoPlayer video in UnityEngine.Object.FindObjectsByType<VideoPlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            text.AppendLine($"Video: {video.url} {(video.isPlaying ? "playing" : "stopped")}{(video.GetDirectAudioMute(0) ? " muted" : "")}");
        // Displays are numbered from 1, in the order of Display.displays.
        text.AppendLine("Displays: " + string.Join(", ", Display.displays.Select((d, i) => $"{i + 1} {(d.active ? "active" : "off")}")));
        return text.ToString();
    }

    /// <summary>
    /// An element gets a line only if it has a name or non-empty text. Unnamed containers add no
    /// line and no indentation, but their children are still visited at the same depth.
    /// </summary>
    static void ShowElement(StringBuilder text, VisualElement e, int depth)
    {
        // Only text fields, sliders and progress bars report a value; sliders are rounded to two
        // decimals and progress bars to one.
        string value = e switch
        {
            TextField f => f.value,
            Slider s => s.value.ToString("0.##", CultureInfo.InvariantCulture),
            ProgressBar p => p.value.ToString("0.#", CultureInfo.InvariantCulture),
            _ => null
        };
        string label = (e as TextElement)?.text;
        if (e.name != null || !string.IsNullOrEmpty(label))
        {
            // The line is indented two spaces per level and shows the element's type name,
            // followed by #name when it has one.
            text.Append(' ', depth * 2).Append(e.GetType().Name).Append(e.name == null ? "" : "#" + e.name);
            if (!string.IsNullOrEmpty(label)) text.Append($" \"{label}\"");
            if (value != null) text.Append($" = {value}");
            if (e.GetClasses().Any()) text.Append($" [{string.Join(" ", e.GetClasses())}]");
            // These read the element's own inline style, not the resolved style, so sizes that
            // come only from style sheets are not shown.
            if (e.style.width.set) text.Append($" width {e.style.width.value}");
            if (e.style.height.set) text.Append($" height {e.style.height.value}");
            if (e.style.minHeight.set) text.Append($" min-height {e.style.minHeight.value}");
            if (e.style.backgroundImage.texture != null) text.Append($" image {e.style.backgroundImage.texture.name}");
            // enabledSelf marks only elements that were themselves disabled, not those disabled
            // through a parent.
            if (!e.enabledSelf) text.Append(" disabled");
            text.AppendLine();
            depth++;
        }
        foreach (VisualElement child in e.Children()) ShowElement(text, child, depth);
    }

    static void ShowObject(StringBuilder text, GameObject g, int depth)
    {
        // An inactive object is skipped together with its whole subtree.
        if (!g.activeSelf) return;
        text.Append(' ', depth * 2).Append(g.name);
        // The position is printed only when x or y is non-zero, so objects at the origin show
        // their name alone.
        if (g.transform.position.x != 0 || g.transform.position.y != 0) text.Append($" at {g.transform.position}");
        foreach (Component c in g.components)
        {
            // Each component with something to report appends its own text to the object's line;
            // other components add nothing.
            text.Append(c switch
            {
                TMP_Text t => $" \"{t.text}\"",
                TMP_InputField i => $" = \"{i.text}\"",
                Toggle t => t.isOn ? " [on]" : " [off]",
                TMP_Dropdown d => $" = {d.value} ({string.Join(", ", d.options.Select(o => o.text))})",
                CanvasGroup cg => $" alpha {cg.alpha}",
                RawImage r => r.texture == null ? "" : $" image {r.texture.width}x{r.texture.height}",
                _ => ""
            });
        }
        text.AppendLine();
        // Children are indented one level deeper than their parent.
        foreach (Transform child in g.transform.children) ShowObject(text, child.gameObject, depth + 1);
    }
}
