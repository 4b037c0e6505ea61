-- Base de datos de ejemplo de Datos (MariaDB). Se puede cargar de nuevo sin fallar:
--   mariadb < example/datos.sql
CREATE DATABASE IF NOT EXISTS datos;
CREATE USER IF NOT EXISTS 'datos'@'127.0.0.1' IDENTIFIED BY 'datos';
GRANT ALL PRIVILEGES ON datos.* TO 'datos'@'127.0.0.1';
USE datos;

CREATE TABLE IF NOT EXISTS personas (
    id INT AUTO_INCREMENT PRIMARY KEY,
    nombre VARCHAR(50) NULL
);
INSERT INTO personas (nombre)
SELECT 'Ana' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM personas);

DELIMITER //
CREATE OR REPLACE PROCEDURE listar_personas()
BEGIN
    SELECT id, nombre FROM personas ORDER BY id;
END //
CREATE OR REPLACE PROCEDURE buscar_persona(IN p_id INT)
BEGIN
    SELECT id, nombre FROM personas WHERE id = p_id;
END //
CREATE OR REPLACE PROCEDURE insertar_persona(IN p_nombre VARCHAR(50), OUT p_id INT)
BEGIN
    INSERT INTO personas (nombre) VALUES (p_nombre);
    SET p_id = LAST_INSERT_ID();
END //
CREATE OR REPLACE PROCEDURE contar_personas()
BEGIN
    SELECT COUNT(*) AS total FROM personas;
END //
CREATE OR REPLACE PROCEDURE borrar_sin_nombre()
BEGIN
    DELETE FROM personas WHERE nombre IS NULL;
END //
DELIMITER ;
