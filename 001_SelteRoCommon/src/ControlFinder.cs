/*
 * Searches an ASP.NET control tree for one control by ID and type, or enumerates controls of a
 * type. FindControl tries the built-in naming-container lookup first and falls back to a
 * depth-first walk of the Controls collections. FindChildControlsOfType yields lazily, so the tree
 * is walked only as results are consumed.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace SelteRo.Common
{
    public static class ControlFinder {
        public static T FindControl<T>(Control startingControl, string id)
       where T : Control {

            T found = startingControl.FindControl(id) as T;
            if (found == null) {
                found = FindChildControl<T>(startingControl, id);
            }
            return found;
        }

        public static T FindChildControl<T>(Control startingControl, string id)
       where T : Control {

            T found = default(T);

            foreach (Control activeControl in startingControl.Controls) {
                found = activeControl as T;
                // A child of the right type but a different ID (compared case-insensitively) is
                // not a match, so its subtree is searched instead; the first hit ends the loop.
                if (found == null || string.Compare(id, found.ID, true) != 0) {
                    found = FindChildControl<T>(activeControl, id);
                }
                if (found != null) {
                    break;
                }
            }
            return found;
        }

        public static IEnumerable<T> FindChildControlsOfType<T>(Control startingControl, bool recursive)  {
            foreach (Control ctl in startingControl.Controls) {
                if (ctl is T) {
                    // The cast goes through object because T has no Control constraint here.
                    yield return (T)(object) ctl;
                }
                if (recursive) {
                    foreach (T child in FindChildControlsOfType<T>(ctl, recursive)) {
                        yield return child;
                    }
                }
            }
        }
    }
}
