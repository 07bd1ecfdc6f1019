// Stand-in for FilePickerQuAn, the OS folder and file dialog: the host answers it with the next typed line.
using System;
using System.Threading.Tasks;

public static class FilePickerQuAn
{
    static TaskCompletionSource<string> pending;

    public static bool IsOpen => pending != null;

    public static Task<string> OpenFolderDialogAsync(string extension) => Open($"Folder ({extension} files)?");

    public static Task<string> OpenFileDialogAsync(string extension) => Open($"File (*.{extension})?");

    static Task<string> Open(string prompt)
    {
        Console.WriteLine(prompt);
        pending = new TaskCompletionSource<string>();
        return pending.Task;
    }

    public static void Answer(string path)
    {
        TaskCompletionSource<string> dialog = pending;
        pending = null;
        dialog.SetResult(path);
    }
}
