global using SeldeTor.Classes;
