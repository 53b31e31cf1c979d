/*
 * Writes one greeting line to the console, then exits.
 */
using System;

namespace HelloWorld
{
    class HelloWorld
    {
        static int Main(string[] args) // <--- метод Main
        {
            Console.WriteLine("Hello world"); // вывод сообщения
            // Main's return value becomes the process exit code; zero reports success.
            return 0;
        }
    }
}
