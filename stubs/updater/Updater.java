// Stand-in for the updater program that the library carries as the resource "updater" and that
// Finish starts on Linux as: java -jar updater.jar CraftY <own location> <pid> 1 "<game name>".
// It waits until the game (<pid>) has ended, copies the extracted patch (the numbered folders
// under /var/tmp/Crafty/<game name>/__patch/) into its working directory, keeping relative paths
// and overwriting, then deletes that __patch folder.
import java.io.File;
import java.io.IOException;
import java.nio.file.Files;
import java.nio.file.StandardCopyOption;
import java.util.Arrays;
import java.util.Comparator;

public class Updater {
    public static void main(String[] args) throws Exception {
        File game = new File("/proc/" + args[2]);

        while (game.exists()) {
            Thread.sleep(200);
        }

        File patch = new File("/var/tmp/Crafty/" + args[4] + "/__patch");
        File[] numbered = patch.listFiles();

        if (numbered == null) {
            return;
        }

        Arrays.sort(numbered, new Comparator<File>() {
            public int compare(File a, File b) {
                return Integer.valueOf(a.getName()).compareTo(Integer.valueOf(b.getName()));
            }
        });

        for (File dir : numbered) {
            copy(dir, new File(System.getProperty("user.dir")));
        }

        delete(patch);
    }

    private static void copy(File from, File to) throws IOException {
        for (File file : from.listFiles()) {
            File target = new File(to, file.getName());

            if (file.isDirectory()) {
                target.mkdirs();
                copy(file, target);
            } else {
                Files.copy(file.toPath(), target.toPath(), StandardCopyOption.REPLACE_EXISTING);
            }
        }
    }

    private static void delete(File file) {
        File[] children = file.listFiles();

        if (children != null) {
            for (File child : children) {
                delete(child);
            }
        }

        file.delete();
    }
}
